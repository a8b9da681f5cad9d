/*
 * Exposes one variable of a package snapshot as a read-only REST entity whose ID, value, type and
 * sensitivity flag are read from the wrapped BLL.Variable on each access.
 */
using System;

namespace Galdezo.Server.BLL.Service
{
    public class Variable : Entity<string>
    {
        private readonly BLL.Variable data;

        public override string ID
        {
            get
            {
                return data.ID;
            }
        }

        [Galdezo.Rest.RestProperty]
        public string Value
        {
            get
            {
                return this.data.Value;
            }
        }
        [Galdezo.Rest.RestProperty]
        public VariableType Type
        {
            get
            {
                return this.data.Type;
            }
        }

        [Galdezo.Rest.RestProperty]
        public bool Sensitive
        {
            get
            {
                return this.data.Sensitive;
            }
        }

        /// <summary>
        /// Only Variables.List constructs these, and it skips inherited variables and those of
        /// unknown type.
        /// </summary>
        internal Variable(BLL.Variable data)
        {
            this.data = data;
        }
    }
}
