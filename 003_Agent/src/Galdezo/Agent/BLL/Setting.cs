/*
 * Read-only REST entity for one setting, built either from a stored value or from a definition's
 * default. A stored value is deserialized from JSON into the definition's value type and marked
 * Configured, while a default is not. Force and Inherited are constants, and Modify and Reset are
 * refused.
 */
using System;
using Galdezo.Agent.Shared;
using Galdezo.Json;
using Galdezo.Rest;
namespace Galdezo.Agent.BLL
{



  public sealed class Setting : Entity<String>
  {
    private readonly Entity parent;
    private readonly String id;
    private readonly object value;
    private readonly Boolean configured;

    public override String ID
    {
      get { return this.id; }
    }

    [RestProperty]
    public Object Value
    {
      get { return this.value; }
    }

    [RestProperty]
    public Boolean Force
    {
      get { return true; }
    }

    [RestProperty]
    public Boolean Inherited
    {
      get { return false; }
    }

    [RestProperty]
    public Boolean Configured
    {
      get { return this.configured; }
    }

    protected override AuthorizationType Authorization
    {
      get { return AuthorizationType.Self; }
    }

    public override Entity Parent
    {
      get { return this.parent; }
    }

    internal Setting(Entity parent, DAL.Setting setting, SettingDefinition value)
    {
      this.parent = parent;
      this.id = setting.ID;
      this.configured = true;

      try
      {
        // Without a definition the raw stored value is kept; with one, it is parsed into the
        // definition's value type.
        this.value = value != null ? JsonSerializer.FromJSON(value.ValueType, setting.Value) : setting.Value;
      }
      catch
      {
        // Any parse failure falls back to the definition's default value instead of failing
        // construction.
        this.value = value?.Value;
      }
    }

    internal Setting(Entity parent, SettingDefinition value)
    {
      this.parent = parent;
      this.id = value.Key;
      // configured is left false, so Configured reports this setting as a default.
      this.value = value.Value;
    }

    protected override Boolean IsAuthorized(EnvironmentContextToken environment, String action)
    {
      // Modify and Reset are refused whatever the base rules allow, and every other action goes to
      // the base check.
      if (action.Equals("Modify") || action.Equals("Reset")) return false;
      return base.IsAuthorized(environment, action);
    }

    public override void Commit(EnvironmentContextToken context)
    {
      // Changes are committed through the parent entity.
      this.parent.Commit(context);
    }
  }
}
