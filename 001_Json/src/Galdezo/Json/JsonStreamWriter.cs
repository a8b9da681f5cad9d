/*
 * Streams JSON text to a UTF-8 stream one token at a time, keeping a stack of scope entries to
 * place commas and to reject calls that would break the structure. Starting an object or array
 * pushes an entry, and WriteEnd pops it. WriteKey pushes a Key entry that the next value consumes.
 * Values are rendered by JsonSerializer using the contract given at construction. Each sync method
 * has an async twin with the same rules, and when the outermost scope ends the writer flushes and
 * closes itself unless AutoClose is off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Galdezo.Json
{
	public sealed class JsonStreamWriter
	{
		/// <summary>
		/// Key marks a key that has been written and is still owed its value; it is never closed
		/// with a bracket.
		/// </summary>
		enum ScopeKind
		{
			Array,
			Object,
			Key
		}

		sealed class ScopeEntry
		{
			public ScopeKind Kind;
			/// <summary>
			/// Counts the values written so far in this scope; the first call sees 0 and writes no
			/// comma, so for [1,2] only the second value gets one.
			/// </summary>
			public int ItemCount;

			public ScopeEntry(ScopeKind kind)
			{
				Kind = kind;
			}
		}

		readonly TextWriter writer;
		readonly JsonObjectContract typelocator;

		readonly List<ScopeEntry> stack = new List<ScopeEntry>(16);
		readonly StringBuilder escstr = new StringBuilder(4096);


		/// <summary>
		/// Null when nothing is open, which the write methods treat as top level.
		/// </summary>
		ScopeEntry currentState { get { return stack.Count > 0 ? stack[stack.Count - 1] : null; } }

		/// <summary>
		/// Counts pending Key entries as well as open objects and arrays.
		/// </summary>
		public int Depth { get { return stack.Count; } }

		public bool AllowArrayTop { get; set; } = false;
		public bool AutoClose { get; set; } = true;

		public JsonStreamWriter(Stream stream)
			: this(JsonObjectContract.Default, stream, false)
		{
		}
		public JsonStreamWriter(JsonObjectContract contract, Stream stream)
			: this(contract, stream, false)
		{
		}
		public JsonStreamWriter(JsonObjectContract contract, Stream stream, bool leaveOpen)
		{
			this.typelocator = contract;
			// With leaveOpen false, closing this writer also closes the stream.
			writer = new StreamWriter(stream, JsonSerializer.Utf8NoBom, 16384, leaveOpen);
		}

		public void WriteStartObject()
		{
			var state = currentState;

			// Under a Key the comma was already written by WriteKey, so the nested object adds
			// none.
			if (state != null && state.Kind != ScopeKind.Key)
			{
				//value seperator
				if (state.ItemCount++ > 0)
					writer.Write(',');
			}

			stack.Add(new ScopeEntry(ScopeKind.Object));
			writer.Write('{');
		}
		public async Task WriteStartObjectAsync()
		{
			var state = currentState;

			if (state != null && state.Kind != ScopeKind.Key)
			{
				//value seperator
				if (state.ItemCount++ > 0)
					await writer.WriteAsync(',').ConfigureAwait(false);
			}

			stack.Add(new ScopeEntry(ScopeKind.Object));
			await writer.WriteAsync('{').ConfigureAwait(false);
		}

		public void WriteStartArray()
		{
			// Unlike an object, an array can start the document only when AllowArrayTop is set.
			if (AllowArrayTop == false && stack.Count == 0)
				throw new Exception();

			var state = currentState;

			if (state != null && state.Kind != ScopeKind.Key)
			{
				//value seperator
				if (state.ItemCount++ > 0)
					writer.Write(',');
			}

			stack.Add(new ScopeEntry(ScopeKind.Array));
			writer.Write('[');
		}
		public async Task WriteStartArrayAsync()
		{
			if (AllowArrayTop == false && stack.Count == 0)
				throw new Exception();

			var state = currentState;

			if (state != null && state.Kind != ScopeKind.Key)
			{
				//value seperator
				if (state.ItemCount++ > 0)
					await writer.WriteAsync(',').ConfigureAwait(false);
			}

			stack.Add(new ScopeEntry(ScopeKind.Array));
			await writer.WriteAsync('[').ConfigureAwait(false);
		}

		public void WriteValue(object value)
		{
			var state = currentState;

			// A value directly inside an object needs a key first, and a value outside any scope
			// is rejected.
			if (state == null || state.Kind == ScopeKind.Object)
				throw new Exception();

			if (state.Kind == ScopeKind.Array)
			{
				//value seperator
				if (state.ItemCount++ > 0)
					writer.Write(',');
			}

			if (value == null)
				writer.Write(JsonKeyword.Null);
			else
				JsonSerializer.WriteValue(typelocator, writer, value.GetType(), value, false, 0);

			// The Key entry is on top here, so removing it hands control back to the enclosing
			// object.
			if (state.Kind == ScopeKind.Key)
				stack.Remove(state); //pop
		}
		public async Task WriteValueAsync(object value)
		{
			var state = currentState;

			if (state == null || state.Kind == ScopeKind.Object)
				throw new Exception();

			if (state.Kind == ScopeKind.Array)
			{
				//value seperator
				if (state.ItemCount++ > 0)
					await writer.WriteAsync(',').ConfigureAwait(false);
			}

			if (value == null)
				await writer.WriteAsync(JsonKeyword.Null).ConfigureAwait(false);
			else
				await JsonSerializer.WriteValueAsyncBuffered(escstr, typelocator, writer, value.GetType(), value, false, 0).ConfigureAwait(false);

			if (state.Kind == ScopeKind.Key)
				stack.Remove(state); //pop
		}

		public void WriteKey(string key)
		{
			var state = currentState;

			if (state == null || state.Kind != ScopeKind.Object)
				throw new Exception();

			if (state.ItemCount++ > 0)
				writer.Write(',');

			// Pushed so that WriteValue or a nested start knows a value is owed; a nested object
			// or array sits above this entry, so after its WriteEnd a second WriteEnd is needed to
			// pop the Key.
			stack.Add(new ScopeEntry(ScopeKind.Key));

			writer.Write('"');
			JsonSerializer.EscapeString(writer, key);
			writer.Write(JsonKeyword.KeyValueSeperator);
		}
		public async Task WriteKeyAsync(string key)
		{
			var state = currentState;

			if (state == null || state.Kind != ScopeKind.Object)
				throw new Exception();

			if (state.ItemCount++ > 0)
				await writer.WriteAsync(',').ConfigureAwait(false);

			stack.Add(new ScopeEntry(ScopeKind.Key));

			await writer.WriteAsync('"').ConfigureAwait(false);
			await JsonSerializer.EscapeStringAsync(writer, key).ConfigureAwait(false);
			await writer.WriteAsync(JsonKeyword.KeyValueSeperator).ConfigureAwait(false);
		}

		public Task WriteKeyValueAsync(object key, object value)
		{
			return WriteKeyValueAsync(key.ToString(), value);
		}
		/// <summary>
		/// Writes the key and its value in one step, so no Key entry is pushed.
		/// </summary>
		public void WriteKeyValue(string key, object value)
		{
			var state = currentState;

			if (state == null || state.Kind != ScopeKind.Object)
				throw new Exception();

			if (state.ItemCount++ > 0)
				writer.Write(',');

			writer.Write('"');
			JsonSerializer.EscapeString(writer, key);
			writer.Write(JsonKeyword.KeyValueSeperator);

			if (value == null)
				writer.Write(JsonKeyword.Null);
			else
				JsonSerializer.WriteValue(typelocator, writer, value.GetType(), value, false, 0);
		}
		public async Task WriteKeyValueAsync(string key, object value)
		{
			var state = currentState;

			if (state == null || state.Kind != ScopeKind.Object)
				throw new Exception();

			if (state.ItemCount++ > 0)
				await writer.WriteAsync(',').ConfigureAwait(false);

			await writer.WriteAsync('"').ConfigureAwait(false);
			await JsonSerializer.EscapeStringAsync(writer, key).ConfigureAwait(false);
			await writer.WriteAsync(JsonKeyword.KeyValueSeperator).ConfigureAwait(false);

			if (value == null)
				await writer.WriteAsync(JsonKeyword.Null).ConfigureAwait(false);
			else
				await JsonSerializer.WriteValueAsyncBuffered(escstr, typelocator, writer, value.GetType(), value, false, 0).ConfigureAwait(false);
		}

		public void WriteEnd()
		{
			if (stack.Count == 0)
				throw new Exception();

			var index = stack.Count - 1;
			var state = stack[index]; //peek

			switch (state.Kind)
			{
				case ScopeKind.Array:
					writer.Write(']');
					break;
				case ScopeKind.Object:
					writer.Write('}');
					break;
				// Closing a Key entry writes nothing; it only pops the entry left beneath a
				// finished nested object or array.
				case ScopeKind.Key:
					break;
				default:
					throw new Exception();
			}

			stack.RemoveAt(index); //pop

			// Ending the outermost scope ends the document, so with AutoClose on one writer
			// produces a single top-level value.
			if (stack.Count == 0 && AutoClose)
				Close();
		}
		public async Task WriteEndAsync()
		{
			if (stack.Count == 0)
				throw new Exception();

			var index = stack.Count - 1;
			var state = stack[index]; //peek

			switch (state.Kind)
			{
				case ScopeKind.Array:
					await writer.WriteAsync(']').ConfigureAwait(false);
					break;
				case ScopeKind.Object:
					await writer.WriteAsync('}').ConfigureAwait(false);
					break;
				case ScopeKind.Key:
					break;
				default:
					throw new Exception();
			}

			stack.RemoveAt(index); //pop

			if (stack.Count == 0 && AutoClose)
				await CloseAsync().ConfigureAwait(false);
		}

		public void Close()
		{
			// Any exception from flushing or closing is swallowed, so a failed flush is not
			// reported to the caller.
			try
			{
				writer.Flush();
				writer.Close();
			}
			catch
			{
			}
		}
		public async Task CloseAsync()
		{
			try
			{
				await writer.FlushAsync().ConfigureAwait(false);
				writer.Close();
			}
			catch
			{
			}
		}
	}
}
