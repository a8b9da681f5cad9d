/*
 * Specialises WorkspaceLabel without adding any members, so tags get a type of their own.
 */
using Galdezo.Json;

namespace Galdezo.Agent.DAL;

[JsonObject(MemberSerialization.OptOut)]
public sealed class WorkspaceTag : WorkspaceLabel { }
