using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.SetupStore.V2.Types  {

	public class PackageProduct {

		#region Properties
		/// <summary>
		/// Identifier
		/// </summary>
		[JsonProperty]
		public Guid id;


		/// <summary>
		/// Name
		/// </summary>
		[JsonProperty]
		public string name;


		/// <summary>
		/// Product icon
		/// </summary>
		[JsonProperty]
		public List<Media> media;
		#endregion Properties
	}
}
