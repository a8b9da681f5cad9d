/*
 * Makes sure one content item is available locally. If its Verify check passes, nothing more is
 * done. Otherwise it is downloaded from the parent zone's server pool and written through the
 * content, with the progress text updated at each step.
 */
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Json.Rpc;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.BLL.TaskHandlers;

public sealed class ContentFetch : Task
{
    private readonly Content _content;

    public ContentFetch(ExecuteContext context, Content content) :
        base(context: context)
    {
        this._content = content;

        this.Context.Progress.Action = $"Verifying content [{content.ID}]";
    }

    protected override Dictionary<String, Object?>? Execute()
    {
        var progress = this.Context.Progress;
        progress.Action = $"Checking content [{this._content.ID}]";

        // A passing verification skips the download entirely.
        if (this._content.Verify() == true)
        {
            return default;
        }

        var progress2 = this.Context.Progress;
        progress2.Action = $"Downloading content [{this._content.ID}]";

        // The parent is cast to Zone, and the stream is disposed once WriteContent returns or
        // throws.
        using (var stream = (this._content.Parent as Zone)!.ServerPool.OpenContentStream(content: this._content))
        {
            this._content.WriteContent(context: this.Context, stream: stream);
        }

        return default;
    }
}
