/*
 * Holds an environment, an entitlement stage and a variable set, none of which can change after
 * construction. The public constructor always picks the Production stage and takes the
 * environment's variables. The internal constructors let callers choose the stage, or derive a
 * child that keeps its parent's environment and stage.
 */
namespace Galdezo.Server.BLL
{
    public class PackageContext
    {
        internal PackageEntitlementStage EntitlementStage
        {
            get { return _stage; }
        }

        public EnvironmentContext Environment
        {
            get { return _context; }
        }

        public VariableSet Variables => _variables;

        public PackageContext(EnvironmentContext environment)
        {
            _context = environment;
            _stage = PackageEntitlementStage.Production;
            // A null environment is stored as given and leaves the variables null; the constructor
            // does not throw.
            _variables = environment?.VariableSet;
        }

        internal PackageContext(EnvironmentContext context, PackageEntitlementStage stage,
            VariableSet variables)
        {
            _context = context;
            _stage = stage;
            _variables = variables;
        }

        internal PackageContext(PackageContext parent, VariableSet variables)
        {
            _context = parent.Environment;
            _stage = parent.EntitlementStage;
            // A null variable set keeps the parent's variables, so a child differs from its parent
            // only when given its own set.
            _variables = variables ?? parent.Variables;
        }

        private readonly PackageEntitlementStage _stage;
        private readonly EnvironmentContext _context;
        private readonly VariableSet _variables;
    }
}
