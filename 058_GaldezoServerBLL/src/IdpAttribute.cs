/*
 * Holds optional settings for how an identity-provider attribute's values are read.
 * GetTransformedValues can rewrite each value with a regex and a result template. Subclasses
 * supply the raw values by overriding GetValues; the base returns null.
 */
using System.Text.RegularExpressions;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	[RestResource()]
	public abstract class IdpAttribute
	{
		[RestProperty(Required = false, Nullable = false)]
		public bool IgnoreEmptyValues { get; set; }

		[RestProperty(Required = false, Nullable = false)]
		public bool TransformEnabled { get; set; }

		[RestProperty(Required = false, Nullable = false)]
		public string TransformMatch { get; set; }

		[RestProperty(Required = false, Nullable = false)]
		public string TransformResult { get; set; }

		public virtual string[] GetValues()
		{
			return null;
		}

		public string[] GetTransformedValues()
		{
			if (!TransformEnabled)
				return GetValues();

			var raw = GetValues();
			if (raw == null)
				return null;

			var result = new string[raw.Length];

			// One VariableSet is reused for all values; the group count depends only on the
			// pattern, so each value overwrites the same names.
			var cd = new VariableSet();

			for(int i = 0; i < raw.Length; i++)
			{
				// A null value is matched as an empty string; a failed match still sets every
				// group to an empty string.
				var m = Regex.Match(raw[i] ?? "", TransformMatch);

				// Groups are stored under their index: pattern "(\w+)@(.+)" on "a@b" sets 0="a@b",
				// 1="a", 2="b" for TransformResult to reference.
				for (int idx = 0; idx < m.Groups.Count; idx++)
					cd.Set(idx.ToString(), m.Groups[idx].Value);

				// Store
				result[i] = cd.Parse(TransformResult);
			}

			return result;
		}
	}
}
