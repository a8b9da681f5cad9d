using System;
using System.Text;

namespace Galdezo.JSON {
	public abstract class JsonNameConverter {
		public abstract string Convert(string input);

		/// <summary>Converts property names to upper case.</summary>
		/// <remarks>Creates member names like "THISISANUPPERPROPERTYNAME".</remarks>
		public static JsonNameConverter UpperCase { get { return _upper; } }
		/// <summary>Converts property names to lower case.</summary>
		/// <remarks>Creates member names like "thisisalowerpropertyname".</remarks>
		public static JsonNameConverter LowerCase { get { return _lower; } }
		/// <summary>Converts names to their camelBack conventions.</summary>
		/// <remarks>Creates member names like "thisIsACamelBackPropertyName", by
		/// turning the first char into a lower char.</remarks>
		public static JsonNameConverter CamelBack { get { return _camelBack; } }
		/// <summary>Converts names to their camelBack conventions, in a strict mode.</summary>
		/// <remarks>Does the same operation as the CamelBack converter,
		/// except for converting HeaderID to headerId, instead of headerID.</remarks>
		public static JsonNameConverter StrictCamelBack { get { return _strictCamelBack; } }
		
		#region " Converters Instances "
		private class Upper: JsonNameConverter {
			public override string Convert(string input) {
				return input.ToUpper();
			}
		}
		private static readonly JsonNameConverter _upper = new Upper();
		
		private class Lower: JsonNameConverter {
			public override string Convert(string input) {
				return input.ToLower();
			}
		}
		private static readonly JsonNameConverter _lower = new Lower();
		
		private class CamelBackConverter: JsonNameConverter {
			public override string Convert(string input) {
				StringBuilder buffer = new StringBuilder(input.Length);
					
				buffer.Append(Char.ToLower(input[0]));
				for (int i = 1; i < input.Length; i++)
					buffer.Append(input[i]);
					
				return buffer.ToString();
			}
		}
		private static readonly JsonNameConverter _camelBack = new CamelBackConverter();
		
		private class StrictCamelBackConverter: JsonNameConverter {
			public override string Convert(string input) {
				int length = input.Length;
				StringBuilder buffer = new StringBuilder(length);
				int i = 0;
				
				buffer.Append(Char.ToLower(input[i++]));
				while (i < length) {
					if (!Char.IsLower(input[i - 1]) && Char.IsUpper(input[i]) &&
						(i == length - 1 || !Char.IsLower(input[i + 1])))
						buffer.Append(Char.ToLower(input[i++]));
					else
						buffer.Append(input[i++]);
				}
				
				return buffer.ToString();
			}
		}
		private static readonly JsonNameConverter _strictCamelBack =
			new StrictCamelBackConverter();
		#endregion
	}
}
