using System;
using Galdezo.Agent.Config;

namespace Galdezo.Agent.Shared;

/// <summary>
/// Describes the primary interface to the services the Agent provides to the Shell components.
/// </summary>
public interface IAgent
{
    /// <summary>
    /// Retrieves an <see cref="Credential"/> from the Agent configuration database.
    /// </summary>
    /// <param name="id">Unique identifier of the credential.</param>
    /// <returns>Credential.</returns>
    Credential GetCredential(EnvironmentContext context, Guid id);

    /// <summary>
    /// Retrieves the unencrypted content from the cache or remote server depending on the availability.
    /// </summary>
    Uri GetContent(ExecuteContext context, ContentRef contentRef, bool executable = false);

    /// <summary>
    /// Gets a temporary file in a folder that resides inside the Agent's cache directory and pre-configured
    /// permissions. Optionally the file is given the specified file extension.
    /// </summary>
    /// <param name="extension">Optional extension to be used for the generated filename</param>
    /// <returns>Filename</returns>
    string GetTempFile(string extension = null);

    /// <summary>
    /// Pings the local shell instance and measures the response.
    /// </summary>
    /// <param name="force">Indicates whether to force a response from the agent (by default it will just check if the pipe is available)</param>
    PingResult Ping(bool force = false);

    /// <summary>
    /// Echoes information back to the caller.
    /// </summary>
    /// <param name="echo">Message.</param>
    /// <returns>Message.</returns>
    string AgentPing(string echo);

    /// <summary>
    /// Indicates wether offline mode is available (i.e. when a zone file is present).
    /// </summary>
    /// <returns>Yes when a zone file is present.</returns>
    bool IsOfflineSupported();

    /// <summary>
    /// Refreshes the systems definition points zone definition and enforces the configuration.
    /// </summary>
    /// <param name="type">Refresh mode.</param>
    /// <param name="trigger">New trigger.</param>
    /// <param name="wait">Wait for completion.</param>
    bool Refresh(ZoneRefreshType type = ZoneRefreshType.FullRefresh, TriggerEvent trigger = TriggerEvent.Refresh, bool wait = false);

    /// <summary>
    /// Zone and link helpers used by the shell.
    /// </summary>
    string ProcessEncodedZoneData();
    bool TryInitializeEmptyZone(string zone);
    /// <summary>
    /// Returns whether the prompt setting was applied.
    /// </summary>
    bool SetPromptZoneSetting(PromptZoneSetting setting);
    /// <summary>
    /// Produces a web link for the given URL within the environment context.
    /// </summary>
    string GetWebLink(EnvironmentContext context, string url);
}
