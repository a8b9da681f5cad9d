/*
 * ServiceRoot is the abstract REST root entity. Subclasses supply the key ID, and the static
 * constructor sets an empty annotation array and the formatted build version once for the type,
 * which GetVersion exposes as a REST function. Set, Patch and Delete always throw
 * NotSupportedException, so the root cannot be replaced, patched or removed through REST.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL
{
	/// <summary>
	/// The root of the hierarchy.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity)]
	public abstract class ServiceRoot : IRestEntity<Guid>, IRestEntity
	{
		private static readonly IRestAnnotation[] restAnnotations;
		private static readonly string version;
		[RestProperty(Key = true)]
		public abstract Guid ID { get; }

		/// <summary>
		/// The non-generic interface sees the GUID key as its string form.
		/// </summary>
		string IRestEntity.ID => ID.ToString();

		protected ServiceRoot()
		{
		}

		static ServiceRoot()
		{
			restAnnotations = new IRestAnnotation[0];
			version = BuildInfo.FormatVersion();
		}

		#region Version
		[RestOperation(Type = RestOperationKind.Function)]
		public string GetVersion()
		{
			return version;
		}
		#endregion

		#region IRestEntity
		IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
		{
			return restAnnotations;
		}

		void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity entity)
		{
			throw new NotSupportedException();
		}

		IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input)
		{
			throw new NotSupportedException();
		}

		void IRestEntity.Delete(RestRequestContext request)
		{
			throw new NotSupportedException();
		}
		#endregion
	}
}
