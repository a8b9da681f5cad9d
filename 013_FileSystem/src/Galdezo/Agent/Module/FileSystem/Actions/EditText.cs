/*
 * Reads a text file through the virtual file system, applies ordered search-and-replace edits to
 * its whole content, and writes it back with the encoding the read ended with. Each edit is either
 * a literal search or a whole-line regular expression, and can replace every match, the first
 * match or the last match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class EditText : ActionHandler<EditText.Data>
{
	public sealed class Data : ContextData
	{
		public string File { get; init; }

		public bool Variables { get; init; } = true;

		public DataEntry[] Edit { get; init; } = [];
	}

	public sealed class DataEntry
	{
		public string Name { get; init; }

		public string Search { get; init; }

		public bool CaseSensitive { get; init; }

		public int Occurrence { get; init; }

		public string Action { get; init; }

		public string Value { get; init; }
	}

	public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
	{
		yield return new ActionContextHandler(context.Action.Context, executeContext =>
		{
			Credential                  credential = null;
			if(executeContext.Action.Attributes.TryGetValue("credential", out var attrCred) && attrCred.Link != null)
				credential = Shared.Agent.Instance.GetCredential(executeContext.Environment, attrCred.Link.ID);

			string filePath = executeContext.Variables.Parse(executeContext, executeContext.Data.File);

			using(VfsDirectory directory = VfsDirectory.Open(VfsEntry.GetDirectoryName(filePath), credential?.ToNetworkCredential()))
			{
				VfsFile file     = directory.OpenFile(VfsEntry.GetFileName(filePath));
				Encoding encoding = Encoding.Latin1;
				// Latin1 is the starting encoding; it is passed by reference, and the same
				// variable is handed to WriteText.
				string   content  = file.ReadText(ref encoding);

				foreach(DataEntry edit in executeContext.Data.Edit)
				{
					// A null Value throws at the Replace calls below, before anything is written.
					string replacement = executeContext.Data.Variables ? executeContext.Variables.Parse(executeContext, edit.Value) : edit.Value;
					string pattern     = null;
					bool   perform     = true;

					if(string.Equals(edit.Action, "regex", StringComparison.OrdinalIgnoreCase))
					{
						// Example: Search "Port \d+" only matches a line that is exactly "Port
						// 22", and a literal \n in the value becomes a line break.
						pattern    =  @"(?m:^)" + edit.Search + @"(?m:$)";
						replacement = replacement.Replace(@"\n", Environment.NewLine) + Environment.NewLine;
					}
					else
					{
						pattern    =  Regex.Escape(edit.Search);
						replacement = replacement.Replace(@"\n", Environment.NewLine);
					}

					Regex regex = new(pattern, (edit.CaseSensitive ? 0 : RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) | RegexOptions.Multiline | RegexOptions.Compiled);

					// 0 replaces all matches, 1 the first and -1 the last; any other value leaves
					// the content unchanged.
					if(edit.Occurrence == 0)
					{
						if(perform)
							content = regex.Replace(content, replacement);
					}
					else if(edit.Occurrence == 1)
					{
						if(perform)
							content = regex.Replace(content, replacement, 1);
					}
					else if(edit.Occurrence == -1)
					{
						if(perform)
							content = regex.Replace(content, match => match.NextMatch().Index == 0 ? match.Result(replacement) : match.Value);
					}
				}

				file.WriteText(content, encoding);
			}
		});
	}
}
