/*
 * Builds the JSON error body, which is written under "status". A RestException supplies the code,
 * message and target, plus its Data entries with their keys turned to strings. Any other exception
 * gets a fixed code and message, so its own text is not copied. Both paths stamp the inner error
 * with the current UTC time.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Rest {
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public sealed class RestErrorResponse {

		public RestErrorResponse() {
		}

		public RestErrorResponse(Exception ex) {

			if (ex is RestException rx) {
				Error = new RestPrimaryError {
					Code    = rx.Code,
					Message = ex.Message,
					Target  = rx.Target
				};
				// Exception.Data is normally non-null, so the map is usually created even when it
				// holds no entries.
				if (ex.Data != null) {
					Error.Data = new Dictionary<string, object>();
					foreach (System.Collections.DictionaryEntry en in ex.Data)
						Error.Data[en.Key.ToString()] = en.Value;
				}
			} else {
				Error = new RestPrimaryError {
					Code    = "InternalError",
					Message = "An internal error occurred"
				};
			}

			Error.InnerError = new RestInnerError {
				Date = DateTime.UtcNow
			};
		}

    [JsonProperty(Name = "status")]
    public RestPrimaryError Error {
			get;set;
		}

	}
}
