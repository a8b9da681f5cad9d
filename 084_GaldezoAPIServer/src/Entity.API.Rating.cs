using System;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Entity
	{
		/// <summary>
		/// Various entities may have a "rating". It's mainly used for applications. 
		/// </summary>
		public static class Rating
		{
			/// <summary>
			/// Get entity rating 
			/// </summary>
			public static Rating.SetResponse Get(API.Common.ApiContext context, Rating.SetRequest request)
			{
				return (Rating.SetResponse)APIRequest(context, "Entity/Rating/Get", request, typeof(Rating.SetResponse));
			}
			
			/// <summary>
			/// Request object for Rating.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class SetRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;

				/// <summary>
				/// Rating
				/// </summary>
				[JsonProperty()]
				public int? rating;
			}

			/// <summary>
			/// Response object for Rating.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class SetResponse : API.Common.ResponseBase
			{
				[JsonProperty()]
				public int? rating;

				[JsonProperty()]
				public int? personalRating;
			}
		}
	}
}
