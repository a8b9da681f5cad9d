/*
 * Builds a password rule as one regular expression from the minimum counts, then matches
 * candidates against it. Update must run before Test, because Test compiles ValidationRegex as it
 * stands. For example, the defaults build ^(?=.*[a-zA-Z])(?=.*\d)(?=.*[^a-zA-Z\d\s:])[^\n]{8,}$.
 */
using Galdezo.Json;
using Galdezo.Rest;
using System.Text;
using System.Text.RegularExpressions;

namespace Galdezo.Server.BLL
{
	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	public class PasswordPolicy
	{
		[RestProperty]
		public bool Enabled { get; set; } = false;

		[RestProperty]
		public string ValidationRegex { get; private set; }

		public bool Test(string password)
		{
			// A new Regex is built on every call; a null pattern makes the constructor throw.
			var regex = new Regex(ValidationRegex);
			return regex.IsMatch(password);
		}

		internal void Update()
		{
			if (Enabled)
			{
				var sb = new StringBuilder();
				sb.Append('^');

				if (MinimalLetters == 1)
					sb.Append(@"(?=.*[a-zA-Z])");
				else if (MinimalLetters > 1)
				{
					// For counts above one, the lookahead repeats a group that contains one
					// letter, so a count of 3 demands three letters anywhere.
					sb.Append(@"(?=(.*[a-zA-Z].*){");
					sb.Append(MinimalLetters);
					sb.Append(@"})");
				}

				if (MinimalNumbers == 1)
					sb.Append(@"(?=.*\d)");
				else if (MinimalNumbers > 1)
				{
					sb.Append(@"(?=(.*\d.*){");
					sb.Append(MinimalNumbers);
					sb.Append(@"})");
				}

				// Special characters are anything but ASCII letters, digits, whitespace and colon.
				if (MinimalSpecialChars == 1)
					sb.Append(@"(?=.*[^a-zA-Z\d\s:])");
				else if (MinimalSpecialChars > 1)
				{
					sb.Append(@"(?=(.*[^a-zA-Z\d\s:].*){");
					sb.Append(MinimalSpecialChars);
					sb.Append(@"})");
				}

				if (MinimalLength > 0)
				{
					sb.Append(@"[^\n]{");
					sb.Append(MinimalLength);
					sb.Append(@",}");
				}
				else
					sb.Append(@".+");

				sb.Append('$');

				ValidationRegex = sb.ToString();
			}
			else
				ValidationRegex = @".*";
		}

		[RestProperty]
		public int MinimalLength { get; set; } = 8;

		[RestProperty]
		public int MinimalLetters { get; set; } = 1;

		[RestProperty]
		public int MinimalNumbers { get; set; } = 1;

		[RestProperty]
		public int MinimalSpecialChars { get; set; } = 1;
	}
}
