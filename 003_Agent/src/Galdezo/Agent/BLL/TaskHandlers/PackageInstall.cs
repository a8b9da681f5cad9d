/*
 * Install variant of PackageExecute: the constructor passes every argument through unchanged
 * together with ActionSetType.Install. The Translation property exposes the install wording (name,
 * verb and noun forms).
 */
using Galdezo.Agent.Shared;



namespace Galdezo.Agent.BLL.TaskHandlers
{

    /// <summary>
    /// Install package
    /// </summary>
    public sealed class PackageInstall : PackageExecute
    {

        /// <summary>
        /// One static instance, so every PackageInstall returns the same object from Translation.
        /// </summary>
        private static readonly TypeTranslation _TRANSLATION = new()
        {

            Name = "install",
            Verb = "installing",
            Nuon = "installed"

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
        internal PackageInstall(
            ExecuteContext context,
            Package package,
            PackageSnapshot snapshot,
            string minVersionTag,
            VariableSet vars,
            ExecuteContextStage stage,
            bool nested = false
        )
        :
        base( context, package, snapshot, ActionSetType.Install, minVersionTag, vars, stage, nested )
        {
        }

    } // PackageInstall

} // Galdezo.Agent.BLL.TaskHandlers
