/*
 * Defines the JSON shapes for a package and its entitlements, plus a set of numbered enums used
 * across the server API. A Package holds ids, a version, a type and a name, optional collections
 * and action sets, and a list of Entitlement entries. Each entitlement binds an Identity to a
 * publish mode, optional icon placements and optional logon, refresh and startup events, and each
 * event names an action set with an optional delay. ActionContent describes a file by id, name,
 * hash and size, and PackageDependency points to another package by id and name. Every class here
 * uses opt-in member serialization, so only fields marked JsonProperty are mapped.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.Logger;

namespace Galdezo.API.Server.V2.Common
{
  [JsonObject(MemberSerialization.OptIn)] public class ActionContent
  {
    [JsonProperty] public Guid contentId;
    [JsonProperty] public string filename;
    [JsonProperty] public string name;
    [JsonProperty] public string hash;
    /// <summary>
    /// Starts at -1, a value no real byte count can take, so an unset size stays distinct from a
    /// zero-length file.
    /// </summary>
    [JsonProperty] public long size = -1;
  }

  [JsonObject(MemberSerialization.OptIn)] public class EntitlementIcons
  {
    [JsonProperty] public bool workspace = false;
    [JsonProperty] public bool desktop = false;
    [JsonProperty] public bool taskBar = false;
    [JsonProperty] public bool startMenu = false;
  }

  [JsonObject(MemberSerialization.OptIn)] public class EntitlementEvents
  {
    [JsonProperty] public EntitlementEvent onLogon = null;
    [JsonProperty] public EntitlementEvent onRefresh = null;
    [JsonProperty] public EntitlementEvent onStartup = null;
  }

  [JsonObject(MemberSerialization.OptIn)] public class EntitlementEvent
  {
    [JsonProperty] public ActionSetType actionSet;
    /// <summary>
    /// Nullable, so an event with no delay can be told apart from one with a delay of zero.
    /// </summary>
    [JsonProperty] public int? delay = null;
  }

  [JsonObject(MemberSerialization.OptIn)] public class Entitlement
  {
    [JsonProperty] public Identity identity;
    [JsonProperty] public EntitlementEvents events = null;
    [JsonProperty] public EntitlementIcons icons = null;
    [JsonProperty] public EntitlementPublishType publish;
    [JsonProperty] public bool approver = false;
  }

  [JsonObject(MemberSerialization.OptIn)] public class PackageDependency
  {
    [JsonProperty] public Guid packageId;
    [JsonProperty] public string name;
  }

  [JsonObject(MemberSerialization.OptIn)] public class Package
  {
    [JsonProperty] public Guid packageId;
    /// <summary>
    /// The JSON names cross over: the Guid versionId travels as "version" and the string version
    /// travels as "versionName", so changing either name changes the wire format for every client.
    /// </summary>
    [JsonProperty(Name = "version")] public Guid versionId;
    [JsonProperty(Name = "versionName")] public string version;
    [JsonProperty] public PackageType type;
    [JsonProperty] public Guid? icon = null;
    [JsonProperty] public string name;
    /// <summary>
    /// Fields marked WhenEmpty are left out of the output when empty, and a missing key leaves the
    /// field at its null default.
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public string displayName = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public string description = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public List<EntityAttribute> attributes = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public List<Entitlement> entitlements = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public VariableSet variables = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public Filters filters = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public List<PackageDependency> dependencies = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public ActionSet distribute = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public ActionSet install = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public ActionSet launch = null;
    [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public ActionSet uninstall = null;
    /// <summary>
    /// A package is enabled unless its JSON sets this to false.
    /// </summary>
    [JsonProperty] public bool enabled = true;
  }
}

namespace Galdezo.API.Server.V2
{
  /// <summary>
  /// Each enum in this namespace fixes its numbers explicitly, so reordering members keeps their
  /// values, while changing a number changes what an existing numeric value maps to.
  /// </summary>
  public enum IdentitySourceType
  {
    Local = 0,
    AzureAD = 1,
    AD = 2,
    eDir = 3,
  }

  public enum ConnectorMethod
  {
    Ondemand = 0,
    Synchronize = 1,
  }

  public enum ConnectorPackageType
  {
    Default = 0,
    Managed = 1,
    Unmanaged = 2,
  }

  public enum EntityViewType
  {
    Builtin = 0,
    System = 1,
    Zone = 2,
    Personal = 3,
  }

  public enum ResourceState
  {
    Available = 0,
    Disabled = 1,
    NeedLicense = 2,
  }

  public enum LicenseUnit
  {
    Unspecified = 0,
    Concurrent = 1,
    User = 2,
    Device = 3,
  }

  public enum LicenseType
  {
    Perpetual = 0,
    SubscriptionMonthly = 1,
    SubscriptionAnnual = 2,
  }
}
