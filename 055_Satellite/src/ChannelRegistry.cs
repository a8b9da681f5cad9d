/*
 * Hands out single-use stream channels. Register files a ContentRequest under a new random Guid
 * and returns it. Create, overriding the provider, returns that request's stream only when the
 * identification matches a fixed name and the secret parses as a registered Guid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Galdezo.Common;
using Galdezo.Tmb;

internal class ChannelRegistry : TmbChannelProvider
{
    private readonly Dictionary<Guid, ContentRequest> m_streams = new Dictionary<Guid, ContentRequest>();

    internal ChannelRegistry()
        : base()
    {

    }

    internal Guid Register(ContentRequest @object)
    {
        var id = Guid.NewGuid();

        lock (m_streams)
            m_streams[id] = @object;

        return id;
    }

    public override Stream Create(TmbConnection tmb, string identification, string secret)
    {
        if (string.Equals(identification, StringHasher.Unhash("1C6784A2F56D87DF"), StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(secret, out var id))
        {
            lock (m_streams)
            {
                if (m_streams.TryGetValue(id, out var context))
                {
                    // Removing the entry before returning makes each Guid single-use, so a second
                    // Create with the same secret returns null.
                    m_streams.Remove(id);
                    return context.GetStream();
                }
            }
        }

        // Reached for a non-matching identification, a secret that is not a Guid, or an id that
        // was never registered or has already been taken.
        return null;
    }
}
