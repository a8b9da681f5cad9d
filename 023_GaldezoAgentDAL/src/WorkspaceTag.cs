using Galdezo.Json;

namespace Galdezo.Agent.DAL;

[JsonObject]
public sealed class WorkspaceTag : WorkspaceLabel { }
