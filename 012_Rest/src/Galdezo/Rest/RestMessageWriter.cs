/*
 * Writes JSON response bodies to a stream: an error envelope built from an exception, or a success
 * envelope that wraps a value under a "result" key. Each instance builds one JsonStreamWriter over
 * the given stream with the shared static contract, and every method writes through it, so calls
 * on one instance append to the same output in the order they are made. CreateWriter passes that
 * same writer to an AnnotationWriter. Key names go through StringTable.lt before they are written.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Galdezo.Common;
using Galdezo.Json;

namespace Galdezo.Rest {
	public sealed class RestMessageWriter {
		/// <summary>
		/// The single writer behind all output of this instance; it is set once in the constructor.
		/// </summary>
		private readonly JsonStreamWriter writer;

		public RestMessageWriter(Stream stream) {
			// The static contract is initialised before the first instance constructor runs, so it
			// is ready here.
			writer = new JsonStreamWriter(contract, stream);
		}

		/// <summary>
		/// Writes a "status" object whose content depends on the exception type, then a "metadata"
		/// object. A RestException supplies its own code and message, plus a target only when that
		/// is non-empty. A GaldezoException supplies its code but a fixed generic message. Any
		/// other exception gets the code "InternalError" and the generic message, so its own
		/// message is never written.
		/// </summary>
		public async Task WriteErrorAsync(Exception ex) {
			await writer.WriteStartObjectAsync().ConfigureAwait(false);
			await writer.WriteKeyAsync(StringTable.lt("status", 58412)).ConfigureAwait(false);
			await writer.WriteStartObjectAsync().ConfigureAwait(false);
			if (ex is RestException re) {
				await writer.WriteKeyValueAsync(StringTable.lt("code", 60221), re.Code).ConfigureAwait(false);
				await writer.WriteKeyValueAsync(StringTable.lt("message", 59545), ex.Message).ConfigureAwait(false);

				if (!string.IsNullOrEmpty(re.Target))
					await writer.WriteKeyValueAsync(StringTable.lt("target", 62400), re.Target).ConfigureAwait(false);

				// Each Data entry becomes a key/value pair keyed by the entry key's ToString; an
				// empty Data yields an empty details object.
				if (ex.Data != null) {
					await writer.WriteKeyAsync(StringTable.lt("details", 59929)).ConfigureAwait(false);
					await writer.WriteStartObjectAsync().ConfigureAwait(false);
					foreach (System.Collections.DictionaryEntry item in ex.Data)
						await writer.WriteKeyValueAsync(item.Key.ToString(), item.Value).ConfigureAwait(false);
					await writer.WriteEndAsync().ConfigureAwait(false);
					await writer.WriteEndAsync().ConfigureAwait(false);
				}
			} else if (ex is GaldezoException le) {
				await writer.WriteKeyValueAsync(StringTable.lt("code", 60221), le.Code).ConfigureAwait(false);
				await writer.WriteKeyValueAsync(StringTable.lt("message", 59545), StringTable.lt("An error has occurred.", 57677)).ConfigureAwait(false);

				if (ex.Data != null) {
					await writer.WriteKeyAsync(StringTable.lt("details", 59929)).ConfigureAwait(false);
					await writer.WriteStartObjectAsync().ConfigureAwait(false);
					foreach (System.Collections.DictionaryEntry item in ex.Data)
						await writer.WriteKeyValueAsync(item.Key.ToString(), item.Value).ConfigureAwait(false);
					await writer.WriteEndAsync().ConfigureAwait(false);
					await writer.WriteEndAsync().ConfigureAwait(false);
				}

				await writer.WriteKeyAsync(StringTable.lt("details", 58585)).ConfigureAwait(false);
				await writer.WriteStartArrayAsync().ConfigureAwait(false);
				await writer.WriteEndAsync().ConfigureAwait(false);
				await writer.WriteEndAsync().ConfigureAwait(false);
			} else {
				// This branch handles any exception that is neither of the two types matched
				// above.
				await writer.WriteKeyValueAsync(StringTable.lt("code", 60221), StringTable.lt("InternalError", 62920)).ConfigureAwait(false);
				await writer.WriteKeyValueAsync(StringTable.lt("message", 59545), StringTable.lt("An error has occurred.", 57677)).ConfigureAwait(false);
				await writer.WriteKeyAsync(StringTable.lt("details", 58585)).ConfigureAwait(false);
				await writer.WriteStartArrayAsync().ConfigureAwait(false);
				await writer.WriteEndAsync().ConfigureAwait(false);
				await writer.WriteEndAsync().ConfigureAwait(false);
			}

			await writer.WriteKeyAsync(StringTable.lt("metadata", 60834)).ConfigureAwait(false);
			await writer.WriteStartObjectAsync().ConfigureAwait(false);
			// The value is the current UTC time, and the contract's date setting writes it as Unix
			// milliseconds.
			await writer.WriteKeyValueAsync(StringTable.lt("timestamp", 63533), DateTime.UtcNow).ConfigureAwait(false);
			await writer.WriteEndAsync().ConfigureAwait(false);
			await writer.WriteEndAsync().ConfigureAwait(false);
			await writer.WriteEndAsync().ConfigureAwait(false);
			await writer.WriteEndAsync().ConfigureAwait(false);
			await writer.WriteEndAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// The returned writer shares this instance's JsonStreamWriter, so its output mixes with
		/// this class's output in call order.
		/// </summary>
		internal AnnotationWriter CreateWriter() {
			return new AnnotationWriter(writer);
		}

		/// <summary>
		/// Produces an object of the form result: value, with the value serialised under the
		/// contract.
		/// </summary>
		internal async Task WriteValueAsync(object value) {
			await writer.WriteStartObjectAsync().ConfigureAwait(false);
			await writer.WriteKeyValueAsync(StringTable.lt("result", 59537), value).ConfigureAwait(false);
			await writer.WriteEndAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// One contract, shared by every instance: dictionaries are written as arrays, enums as
		/// strings, and dates as Unix milliseconds.
		/// </summary>
		private static readonly JsonObjectContract contract = new JsonObjectContract() {
			DictionaryFormat = DictionaryFormat.Array,
			EnumFormat = EnumFormat.String,
			CallConstructor = CallConstructor.IfAvailable,
			MemberSerialization = MemberSerialization.OptOut,
			DateTimeFormat = DateTimeFormat.UnixTimeMilliseconds
		};
	}
}
