/*
 * Holds one record of an entity Guid, a short type code and a double value, all set together by
 * the constructor.
 */
using System;

namespace Galdezo.Server.DAL
{
    public class InsightsData
    {
        private Guid entity;
        private short type;
        private double value;

        public Guid Entity { get => entity; set => entity = value; }
        public short Type { get => type; set => type = value; }
        /// <summary>
        /// Here this.value names the field, because a bare value means the setter's parameter and
        /// the field would stay unchanged.
        /// </summary>
        public double Value { get => value; set => this.value = value; }

        public InsightsData(Guid entity, short type, double value) 
        {
            Entity = entity;
            Type = type;
            Value = value;
        }
    }
}
