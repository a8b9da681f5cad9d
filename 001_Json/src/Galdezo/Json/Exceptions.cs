/*
 * Defines the JSON error types: end-of-stream and parser errors both derive from JsonException, so
 * catching it handles either.
 */
namespace Galdezo.JSON {
	using System;
	
	public class JsonException: Exception {
		public JsonException(string message):
			base(message) {}
	}
	
	public class JsonEndOfStreamException: JsonException {
		public JsonEndOfStreamException():
			base("Reader reached end of stream.") {}
	}
	
	public class JsonParserException: JsonException {
		public JsonParserException(string message):
			base(message) {}
	}
}
