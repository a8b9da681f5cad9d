/*
 * Wraps a static variable, adding its string Value read from the wrapped object; the new GetData
 * returns that object as VariableStatic.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class VariableStatic : Variable
    {
        private readonly API.Server.V3.VariableStatic _data;

        public string Value => _data.Value;

        internal VariableStatic(API.Server.V3.VariableStatic data) : base(data)
        {
            _data = data;
        }

        internal new API.Server.V3.VariableStatic GetData()
        {
            return _data;
        }
    }
}
