/*
 * A string-keyed variable record holding a value, a parent Guid and an inherited flag.
 */
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public class Variable : DataObject<string>
    {
        /// <summary>
        /// New records start in the New state with a null id.
        /// </summary>
        public Variable() : base(DataObjectState.New, null)
        {}
        /// <summary>
        /// Passing an id gives the ReadOnly state instead.
        /// </summary>
        public Variable(string id) : base(DataObjectState.ReadOnly, id)
        {}

        private global::System.Guid parent;
        public global::System.Guid Parent { get { return parent; } set { parent = value; } }

        private bool inherited;
        public virtual bool Inherited { get { return inherited; } set { inherited = value; } }

        private string variableValue;
        public string Value { get { return variableValue; } set { variableValue = value; } }

    }
}
