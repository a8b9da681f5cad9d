/*
 * Declares a Guid-keyed entity, exposed as a REST resource, that carries an operator and a
 * sequence of filter sets.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.API.Service.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Service.EntityFilters")]
    public class EntityFilters : Entity<Guid>
    {
        [RestProperty]
        public FilterSetOperator Operator { get; protected set; }
        [RestProperty]
        public IEnumerable<FilterSet> Sets { get; protected set; }

        /// <summary>
        /// Being internal, instances can only be created within this assembly; the protected
        /// setters leave assignment to this class or subclasses.
        /// </summary>
        internal EntityFilters()
        {
        }
    }
}
