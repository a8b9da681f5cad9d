/*
 * Holds the stored fields of one certificate as a data object keyed by a Guid, with plain get and
 * set properties over private fields. Its two constructors decide the starting state: with no
 * arguments the object is marked New and gets a fresh id, while passing an existing id marks it
 * ReadOnly.
 */
using System;

using Galdezo.DAL;

namespace Galdezo.Server.DAL {

    public class Certificate : DataObject<Guid> {

        private Guid _Parent;
        public Guid Parent { get { return _Parent; } set { _Parent = value; } }

        private Boolean _HasPrivateKey;
        public Boolean HasPrivateKey { get { return _HasPrivateKey; } set { _HasPrivateKey = value; } }

        private String _Issuer;
        public String Issuer { get { return _Issuer; } set { _Issuer = value; } }

        private String _IssuerName;
        public String IssuerName { get { return _IssuerName; } set { _IssuerName = value; } }

        private DateTime _NotBefore;
        public DateTime NotBefore { get { return _NotBefore; } set { _NotBefore = value; } }

        private DateTime _NotAfter;
        public DateTime NotAfter { get { return _NotAfter; } set { _NotAfter = value; } }

        private Int32 _KeySize;
        public Int32 KeySize { get { return _KeySize; } set { _KeySize = value; } }
        
        private String _SerialNumber;
        public String SerialNumber { get { return _SerialNumber; } set { _SerialNumber = value; } }

        private String _Subject;
        public String Subject { get { return _Subject; } set { _Subject = value; } }

        private String _SubjectName;
        public String SubjectName { get { return _SubjectName; } set { _SubjectName = value; } }

        private String _Thumbprint;
        public String Thumbprint { get { return _Thumbprint; } set { _Thumbprint = value; } }

        /// <summary>
        /// The getter and setter pass the array reference itself, so changes made through a
        /// caller's array also show in this object.
        /// </summary>
        private Byte[] _RawData;
        public Byte[] RawData { get { return _RawData; } set { _RawData = value; } }

        private String _Description;
        public String Description { get { return _Description; } set { _Description = value; } }

        /// <summary>
        /// The id comes from SequentialGuid.NewGuid() rather than from any argument.
        /// </summary>
        public Certificate() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
        /// <summary>
        /// The given id is used unchanged.
        /// </summary>
        public Certificate(Guid id) : base(DataObjectState.ReadOnly, id) { }
    }
}
