/*
 * Wraps an API variable with a string ID and its Inherited and Sensitive flags; VariableStatic and
 * VariableDynamic add their own fields on top.
 */
namespace Galdezo.Server.PowerShell.Types
{
    public class Variable : Entity<string>
    {
        private readonly API.Server.V3.Variable _data;

        public bool Inherited => _data.Inherited;

        public bool Sensitive => _data.Sensitive;

        internal Variable(API.Server.V3.Variable data) : base(data.ID)
        {
            _data = data;
        }

        internal API.Server.V3.Variable GetData()
        {
            return _data;
        }
    }
}
