/*
 * Plain holder of a deployment's ID, name, enabled flag and description; setters are protected, so
 * values change only through the constructors or derived types.
 */
using System;

namespace Galdezo.Agent.Shared;

public class Deployment
{
	public Deployment(Guid id, string name, bool enabled, string description)
	{
		ID = id;
		Name = name;
		Enabled = enabled;
		Description = description;
	}

	/// <summary>
	/// Leaves every property at its default, so derived types can fill them in themselves.
	/// </summary>
	protected Deployment()
	{
	}

	public Guid ID { get; protected set; }
	public string Name { get; protected set; }
	public bool Enabled { get; protected set; }
	public string Description { get; protected set; }
}
