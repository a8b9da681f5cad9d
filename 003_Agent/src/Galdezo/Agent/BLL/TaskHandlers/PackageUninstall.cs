/*
 * Uninstall variant of PackageExecute: the constructor passes every argument through unchanged
 * together with ActionSetType.Uninstall. The Translation property exposes the uninstall wording
 * (name, verb and noun forms).
 */
using Galdezo.Agent.Shared;



namespace Galdezo.Agent.BLL.TaskHandlers
{

    /// <summary>
    /// Uninstall package
    /// </summary>
    public sealed class PackageUninstall : PackageExecute
    {

        /// <summary>
        /// One static instance, so every PackageUninstall returns the same object from Translation.
        /// </summary>
        private static readonly TypeTranslation _TRANSLATION = new()
        {

            Name = "uninstall",
            Verb = "uninstalling",
            Nuon = "uninstalled"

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
        internal PackageUninstall(
            ExecuteContext context,
            Package package,
            PackageSnapshot snapshot,
            string minVersionTag,
            VariableSet vars,
            ExecuteContextStage stage,
            bool nested = false
        )
        :
        base( context, package, snapshot, ActionSetType.Uninstall, minVersionTag, vars, stage, nested )
        {
        }

    } // PackageUninstall

} // Galdezo.Agent.BLL.TaskHandlers
