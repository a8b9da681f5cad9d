/*
 * Describes a setting by its key and value type, which are fixed at construction, along with a
 * changeable current value, a placement and a fallback placement. TypedSettingDefinition<T> uses T
 * as the value type and exposes the value as a T.
 */
using System;


internal abstract class SettingDefinition
{
  private String id;
  private Type type;
  private Object value;
  private Galdezo.Agent.BLL.SettingPlacement placement;
  private Galdezo.Agent.BLL.SettingPlacement alternatePlacement;

  internal String Key
  {
    get { return this.id; }
    private set { this.id = value; }
  }

  internal Type ValueType
  {
    get { return this.type; }
    private set { this.type = value; }
  }

  internal Object Value
  {
    get { return this.value; }
    set { this.value = value; }
  }

  internal Galdezo.Agent.BLL.SettingPlacement Placement
  {
    get { return this.placement; }
    set { this.placement = value; }
  }

  internal Galdezo.Agent.BLL.SettingPlacement FallbackPlacement
  {
    get { return this.alternatePlacement; }
    set { this.alternatePlacement = value; }
  }

  protected SettingDefinition(Type type, String id)
  {
    Key = id;
    ValueType = type;
  }
}

internal sealed class TypedSettingDefinition<T> : SettingDefinition
{
  internal T TypedValue
  {
    // The cast throws if the untyped Value holds something other than a T, or null when T is a
    // value type.
    get { return (T)Value; }
    set { Value = value; }
  }

  internal TypedSettingDefinition(String id) : base(typeof(T), id)
  {
  }
}
