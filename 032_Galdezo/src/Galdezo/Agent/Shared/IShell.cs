using System;
using System.Collections.Generic;

namespace Galdezo.Agent.Shared;

/// <summary>
/// Describes the primary interface to the services the Shell provides to the Agent components.
/// </summary>
public interface IShell
{
    /// <summary>
    /// The handle is passed as ulong so it fits 64-bit window handles across process boundaries.
    /// </summary>
    void SetActiveWindowHandle(ulong handle);

    /// <summary>
    /// Refreshes the device or user zone for the system definition point.
    /// </summary>
    TaskProgress Refresh(bool wait = false);

    /// <summary>
    /// Gets the device ID from the last sync of <see cref="Refresh"/>.
    /// </summary>
    /// <param name="wait">Wait for an active refresh operation.</param>
    Guid? DeviceId(bool wait = false);

    /// <summary>
    /// Triggers a new enforcement evaluation. 
    /// </summary>
    /// <param name="event">Trigger that describes the cause of the refresh event.</param>
    /// <param name="wait">Indicates whether to wait for completion of the refresh operation.</param>
    TaskProgress Trigger(string @event = "Refresh", bool wait = false);

    /// <summary>
    /// These package actions share one shape. When wait is false, the returned TaskProgress can be
    /// polled with GetTaskProgress.
    /// </summary>
    TaskProgress Distribute(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = default);
    TaskProgress Install(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = default);
    /// <summary>
    /// shortcutId selects a specific shortcut of the package to launch or repair.
    /// </summary>
    TaskProgress Launch(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = default, string shortcutId = null);
    TaskProgress Repair(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = default, string shortcutId = null);
    TaskProgress Uninstall(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = default);

    /// <summary>
    /// Deployments are identified by Guid, unlike package actions, which take a string id.
    /// </summary>
    ShellDeploymentInfo GetDeploymentInfo();
    TaskProgress StartDeployment(Guid id, bool wait = false, bool resume = false, Dictionary<string, string> variables = null);

    /// <summary>
    /// Looks up the progress of a task started earlier by its id.
    /// </summary>
    TaskProgress GetTaskProgress(Guid id);

    /// <summary>
    /// Returns whether the launcher state was changed.
    /// </summary>
    bool ToggleLauncher(bool show = true, bool startup = false);
}
