/*
 * Loads a property list from a virtual file system path, applies a list of edits to it in memory,
 * and writes it back in one pass. The optional credential attribute selects the network credential
 * used to open the containing directory. Each edit converts its text value and optional filter
 * value to typed objects, then sets, appends, deletes or removes the entry at an object path. The
 * file is written only after every edit succeeds, so a failing parse or edit leaves it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.PList;
using Galdezo.Vfs;
using static Galdezo.Common.ObjectPath;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class EditPList : ActionHandler<EditPList.Data>
{
	public sealed class Data : ContextData
	{
		public string File { get; init; }

		public bool Variables { get; init; } = true;

		public DataEntry[] Edit { get; init; } = [];
	}

	public sealed class DataEntry
	{
		public string Action { get; init; }

		public string Key { get; init; }

		/// <summary>
		/// Defaults to String, so an entry without a type stores its text as is.
		/// </summary>
		public ValueType Type { get; init; } = ValueType.String;

		public string Value { get; init; }

		/// <summary>
		/// Left null, this does not equal noFiltering, so a filter is still built, with a null
		/// Value.
		/// </summary>
		public FilterType? FilterType { get; init; }

		public FilterOperator? FilterOperator { get; init; }

		public string FilterValue { get; init; }
	}

	public enum ValueType
	{
		Null, Bool, Integer, Real, Date, Data, String, Xml
	}

	public enum FilterType
	{
		noFiltering, Null, Bool, Integer, Real, Date, Data, String
	}

	public enum FilterOperator
	{
		Equal, NotEqual
	}

	public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
	{
		yield return new ActionContextHandler(context.Action.Context, executeContext =>
		{
			// Stays null without a linked credential attribute, and the directory is then opened
			// with a null network credential.
			Credential                  credential = null;
			if(executeContext.Action.Attributes.TryGetValue("credential", out var attrCred) && attrCred.Link != null)
				credential = Shared.Agent.Instance.GetCredential(executeContext.Environment, attrCred.Link.ID);

			string filePath = executeContext.Variables.Parse(executeContext, executeContext.Data.File);

			using(VfsDirectory directory = VfsDirectory.Open(VfsEntry.GetDirectoryName(filePath), credential?.ToNetworkCredential()))
			{
				VfsFile file = directory.OpenFile(VfsEntry.GetFileName(filePath));
				PList.PList  plist;

				using(Stream stream = file.Read())
					plist = PList.PList.Parse(stream);

				foreach(DataEntry edit in executeContext.Data.Edit)
				{
					// Only Value and FilterValue honour the Variables flag; the file path is
					// always parsed.
					string strValue = executeContext.Data.Variables ? executeContext.Variables.Parse(executeContext, edit.Value) : edit.Value;

					// Bool is true when the text contains "tr" or "on" in any case, as in "True"
					// or "On", and false for null or text such as "no"; Real, Integer and Date
					// parse with the current culture and throw on null or malformed text; Null
					// yields null.
					object objValue = edit.Type switch
					{
						ValueType.Bool => strValue?.Contains("tr", StringComparison.OrdinalIgnoreCase) == true || strValue?.Contains("on", StringComparison.OrdinalIgnoreCase) == true,
						ValueType.Real => double.Parse(strValue),
						ValueType.Integer => int.Parse(strValue),
						ValueType.Date => DateTime.Parse(strValue),
						ValueType.Data => Convert.FromBase64String(strValue),
						ValueType.String => strValue,
						ValueType.Xml => PList.PList.ParseXmlFragment(strValue),
						_ => null
					};

					string                   filterStrValue = executeContext.Data.Variables ? executeContext.Variables.Parse(executeContext, edit.FilterValue) : edit.FilterValue;
					// The operator is Equal unless NotEqual is given, and the filter value is
					// converted by the same rules as the edit value.
					ObjectPath.Filter                   filter         = edit.FilterType == FilterType.noFiltering ? null : new FilterValue { Operator = edit.FilterOperator == FilterOperator.NotEqual ? FilterValueOperator.NotEqual  : FilterValueOperator.Equal, Value = edit.FilterType switch
					{
						FilterType.Bool => filterStrValue?.Contains("tr", StringComparison.OrdinalIgnoreCase) == true || filterStrValue?.Contains("on", StringComparison.OrdinalIgnoreCase) == true,
						FilterType.Real => double.Parse(filterStrValue),
						FilterType.Integer => int.Parse(filterStrValue),
						FilterType.Date => DateTime.Parse(filterStrValue),
						FilterType.Data => Convert.FromBase64String(filterStrValue),
						FilterType.String => filterStrValue,
						_ => null
					} };

					// Actions match case-insensitively; delete passes the value with Remove
					// behaviour, remove drops the path without a value, and any other action is
					// skipped.
					if(string.Equals(edit.Action, "set", StringComparison.OrdinalIgnoreCase))
						plist.SetOPath(edit.Key, objValue, SetBehavior.Overwrite, filter: filter);
					else if(string.Equals(edit.Action, "append", StringComparison.OrdinalIgnoreCase))
						plist.SetOPath(edit.Key, objValue, SetBehavior.Append, filter: filter);
					else if(string.Equals(edit.Action, "delete", StringComparison.OrdinalIgnoreCase))
						plist.SetOPath(edit.Key, objValue, SetBehavior.Remove, filter: filter);
					else if(string.Equals(edit.Action, "remove", StringComparison.OrdinalIgnoreCase))
						plist.RemoveOPath(edit.Key, filter: filter);
				}

				using(FileStream stream = File.Open(file.FullName, FileMode.Create, FileAccess.Write, FileShare.None))
					plist.Write(stream);
			}
		});
	}
}
