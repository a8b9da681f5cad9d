/*
 * Holds the stored fields of an action record keyed by a Guid, as plain get/set properties over
 * backing fields with no validation in the setters. The parameterless constructor starts a New
 * object with a sequentially generated Guid, while the Guid constructor marks an existing Id as
 * ReadOnly.
 */
using Galdezo.Cache;
using System;
using Galdezo.DAL;
using Galdezo.Common;
namespace Galdezo.Server.DAL {
public class Action : DataObject<Guid>
{
#region Constructors
/// <summary>
/// Creates a new instance
/// </summary>
public Action()
	: base(DataObjectState.New, SequentialGuid.NewGuid())
{}
/// <summary>
/// Loads an existing instance with a specific Id
/// </summary>
/// <param name="id">
/// The Id to load
/// </param>
public Action(global::System.Guid id)
	: base(DataObjectState.ReadOnly, id)
{ }
#endregion

/// <summary>
/// Parent stays Guid.Empty until it is set.
/// </summary>
Guid _Parent;
string _Name;
string _Type;
int _Position;
bool _Enabled;
bool _IgnoreErrors;
/// <summary>
/// Context is a byte, so only values 0 to 255 fit.
/// </summary>
byte _Context;
string _Settings;

public Guid Parent
{
	get
	{
		return _Parent;
	}
	set
	{
		_Parent = value;
	}
}
public string Name
{
	get
	{
		return _Name;
	}
	set
	{
		_Name = value;
	}
}
public string Type
{
	get
	{
		return _Type;
	}
	set
	{
		_Type = value;
	}
}
public int Position
{
	get
	{
		return _Position;
	}
	set
	{
		_Position = value;
	}
}
public bool Enabled
{
	get
	{
		return _Enabled;
	}
	set
	{
		_Enabled = value;
	}
}
public bool IgnoreErrors
{
	get
	{
		return _IgnoreErrors;
	}
	set
	{
		_IgnoreErrors = value;
	}
}
public byte Context
{
	get
	{
		return _Context;
	}
	set
	{
		_Context = value;
	}
}
public string Settings
{
	get
	{
		return _Settings;
	}
	set
	{
		_Settings = value;
	}
}
}
}
