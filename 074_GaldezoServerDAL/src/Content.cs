/*
 * Describes one stored content item keyed by a Guid: its size, hash bytes, modification time and
 * filename. It has the same two constructors as the other objects here: New with a generated id,
 * or ReadOnly around a known id.
 */
using Galdezo.DAL;
using System;

namespace Galdezo.Server.DAL
{
    public class Content : DataObject<Guid>
    {
        private long _Size;
        private byte[] _Hash;
        private DateTime _Modified;
        private string _Filename;

        public long Size
        {
            get
            {
                return _Size;
            }
            set
            {
                _Size = value;
            }
        }

        public byte[] Hash
        {
            get
            {
                // Returns the stored array itself rather than a copy, so changing its bytes also
                // changes this object's Hash.
                return _Hash;
            }
            set
            {
                _Hash = value;
            }
        }

        public DateTime Modified
        {
            get
            {
                return _Modified;
            }
            set
            {
                _Modified = value;
            }
        }

        public string Filename
        {
            get
            {
                return _Filename;
            }
            set
            {
                _Filename = value;
            }
        }

        public Content() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        public Content(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
