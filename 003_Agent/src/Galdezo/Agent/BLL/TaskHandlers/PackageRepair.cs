/*
 * Repair variant of PackageExecute: the constructor passes every argument through unchanged
 * together with ActionSetType.Repair. The Translation property exposes the repair wording (name,
 * verb and noun forms).
 */
using Galdezo.Agent.Shared;



namespace Galdezo.Agent.BLL.TaskHandlers
{

    /// <summary>
    /// Repair package
    /// </summary>
    public sealed class PackageRepair : PackageExecute
    {

        /// <summary>
        /// One static instance, so every PackageRepair returns the same object from Translation.
        /// </summary>
        private static readonly TypeTranslation _TRANSLATION = new()
        {

            Name = "repair",
            Verb = "repairing",
            Nuon = "repaired"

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
        internal PackageRepair(
            ExecuteContext context,
            Package package,
            PackageSnapshot snapshot,
            string minVersionTag,
            VariableSet vars,
            ExecuteContextStage stage,
            bool nested = false
        )
        :
        base( context, package, snapshot, ActionSetType.Repair, minVersionTag, vars, stage, nested )
        {
        }

    } // PackageRepair

} // Galdezo.Agent.BLL.TaskHandlers
