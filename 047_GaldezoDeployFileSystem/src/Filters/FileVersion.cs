using Galdezo.Vfs;
using System;
using System.Diagnostics;

namespace Galdezo.Deploy.FileSystem.Filters
{
    using Common;

    /// <summary>
    /// Filter that returns the file version of a file
    /// </summary>
    public class FileVersion : FilterHandler<FileVersion.Data>
    {
        /// <summary>
        /// The filter request
        /// </summary>
        public class Data
        {
            /// <summary>
            /// The file path
            /// </summary>
            public string path;
        }

        /// <summary>
        /// See <see cref="FilterHandler{T}.Execute(DeployContext, Filter, T, VariableSet, ExecuteContext)"/>. 
        /// </summary>
        public override object Execute(DeployContext context, Filter filter, Data data, VariableSet variables, ExecuteContext executeContext)
        {
            VfsFile file = VfsFile.Open(variables.Parse(data.path));
            if (!file.Exists)
                return null;
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(file.FullName);
            if (version == null)
                return null;
            string fileVersion =
                new System.Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart).ToString();
            return fileVersion;
        }
    }
}
