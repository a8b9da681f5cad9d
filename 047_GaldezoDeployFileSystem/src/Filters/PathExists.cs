using Galdezo.Vfs;

namespace Galdezo.Deploy.FileSystem.Filters
{
    using Common;

    /// <summary>
    /// Filter that returns wether a path exists or not
    /// </summary>
    public class PathExists : FilterHandler<PathExists.Data>
    {
        /// <summary>
        /// The filter request
        /// </summary>
        public class Data
        {
            /// <summary>
            /// The path
            /// </summary>
            public string path;
        }

        /// <summary>
        /// See <see cref="FilterHandler{T}.Execute(DeployContext, Filter, T, VariableSet, ExecuteContext)"/>. 
        /// </summary>
		public override object Execute(DeployContext context, Filter filter, Data data, VariableSet variables, ExecuteContext executeContext)
		{
            bool exists;
            try
            {
                exists = VfsEntry.Open(variables.Parse(data.path)) != null;
            }
            catch
            {
                exists = false;
            }
            return exists.ToString();
        }
    }
}
