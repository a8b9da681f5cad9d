/*
 * Launch variant of PackageExecute: the constructor passes every argument through unchanged
 * together with ActionSetType.Launch. The Translation property exposes the launch wording (name,
 * verb and noun forms).
 */
using Galdezo.Agent.Shared;



namespace Galdezo.Agent.BLL.TaskHandlers
{

    /// <summary>
    /// Launch package
    /// </summary>
    public sealed class PackageLaunch : PackageExecute
    {

        /// <summary>
        /// One static instance, so every PackageLaunch returns the same object from Translation.
        /// </summary>
        private static readonly TypeTranslation _TRANSLATION = new()
        {

            Name = "launch",
            Verb = "launching",
            Nuon = "launched"

        };

        protected override TypeTranslation Translation
        {

            get
            {

                return _TRANSLATION;

            }

        }

        /// <summary>
        /// The nested flag defaults to false when omitted.
        /// </summary>
        internal PackageLaunch(
            ExecuteContext context,
            Package package,
            PackageSnapshot snapshot,
            string minVersionTag,
            VariableSet vars,
            ExecuteContextStage stage,
            bool nested = false
        )
        :
        base( context, package, snapshot, ActionSetType.Launch, minVersionTag, vars, stage, nested )
        {
        }

    } // PackageLaunch

} // Galdezo.Agent.BLL.TaskHandlers
