/*
 * Decides whether a URL may be loaded, asking the user when it is not in the configured trusted
 * zones. Answers are cached per Uri in a static map guarded by one lock. The dialog runs outside
 * the lock, so a concurrent request for the same Uri gets Pending instead of a second prompt.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Logger;

internal sealed class UrlApprover
{
    static readonly object controllock = new object();
    static readonly Dictionary<Uri, ApprovalState> requestedtrustedzones = new Dictionary<Uri, ApprovalState>(4);

    internal static ApprovalState GetApprovalState(string url, ProcessContext? context = null)
    {
        Uri zoneuri = new Uri(url);

        // Trusted zones are accepted without a prompt, even in Hidden mode.
        if (zoneuri.IsMatch(Configuration.UserHost.TrustedZones))
        {
            return ApprovalState.Accepted;
        }
        else if (AgentProgram.CurrentMode == OperatingMode.Hidden)
        {
            return ApprovalState.Denied;
        }

        lock (controllock)
        {
            if (requestedtrustedzones.TryGetValue(zoneuri, out ApprovalState approvalstate))
            {
                return approvalstate;
            }
            else
            {
                // The Pending marker is written before the dialog, so other callers see it at
                // once.
                requestedtrustedzones[zoneuri] = ApprovalState.Pending;
            }
        }

        DialogPrompt.DialogResult result;

        try
        {
            result = DialogPrompt.Show(new DialogPrompt.Data
            {
                icon = DialogPrompt.PromptIcon.Question,
                buttons = DialogPrompt.PromptButtons.YesNo,
                title = Strings.Warning,
                message = $"{Strings.TrustThisSourceAlt1}\n{zoneuri}{Strings.TrustThisSourceAlt2}",
                parent = context?.WindowHandle
            });
        }
        catch (Exception)
        {
            lock (controllock)
            {
                // Removing the entry lets a later call prompt again.
                requestedtrustedzones.Remove(zoneuri);
            }
            return ApprovalState.Denied;
        }

        if (result == DialogPrompt.DialogResult.Yes)
        {
            Configuration.UserHost.AddTrustedZone(url);

            try
            {
                Configuration.Save(ConfigurationType.User);

                lock (controllock)
                {
                    // Once saved, the trusted-zone check above answers for this Uri, so the cache
                    // entry is dropped.
                    requestedtrustedzones.Remove(zoneuri);
                }
            }
            catch (Exception e)
            {
                LogManager.Write(LogLevel.Error, Strings.ErrorStoringConfig, e);

                lock (controllock)
                {
                    // If saving fails, the acceptance is kept in memory only, for the life of this
                    // process.
                    requestedtrustedzones[zoneuri] = ApprovalState.Accepted;
                }
            }
            return ApprovalState.Accepted;
        }
        else
        {
            lock (controllock)
            {
                // A No answer is cached, so this Uri is denied without asking again while the
                // process runs.
                requestedtrustedzones[zoneuri] = ApprovalState.Denied;
            }
            return ApprovalState.Denied;
        }
    }
}
