using System;
using System.Collections;
using System.Collections.Generic;
using Galdezo.Logger;

namespace Galdezo.Agent.BLL;

/// <summary>
/// Represents an ordered, thread-safe collection of <see cref="ContentLocation"/> items,
/// including the zone's default content server.
/// </summary>
/// <remarks>
/// <para>
/// Each item is a <see cref="ContentLocation"/> that carries its own availability state.
/// An item that fails a transfer is taken out of rotation for
/// <see cref="AbsenceDuration"/>, after which a poll resets it.
/// </para>
/// <para>
/// A poll installs a fully rebuilt <see cref="List{T}"/>, but rebuilding mutates
/// <see cref="ContentLocation.IsAvailable"/> on the live items.
/// Iteration therefore yields a <b>sorted copy</b> that can safely be walked
/// while a poll runs concurrently.
/// </para>
/// </remarks>
public sealed class ContentLocations
{
    /// <summary>
    /// How long an unavailable location is kept out of rotation before it is tried again.
    /// </summary>
    private static readonly TimeSpan AbsenceDuration = new(0, 15, 0);

    /// <summary>
    /// Random number generator.
    /// </summary>
    private static readonly Random Random = new(Environment.TickCount * 31 + Environment.CurrentManagedThreadId);

    /// <summary>
    /// The agent zone URI this collection belongs to.
    /// </summary>
    private readonly string zoneUri;

    /// <summary>
    /// The last known zone default content server.
    /// </summary>
    private readonly ContentLocation defaultLocation;
    private readonly object locations_lock = new object();

    /// <summary>
    /// All known content locations, including the default one.
    /// </summary>
    private volatile List<ContentLocation> locations = new();

    /// <summary>
    /// Gets the number of known content locations, including the default one.
    /// </summary>
    public int Count => locations.Count;

    /// <summary>
    /// Creates a new <see cref="ContentLocations"/> instance.
    /// </summary>
    /// <param name="zoneUri">The agent zone URI this collection belongs to.</param>
    /// <param name="defaultLocation">The last known zone default content server.</param>
    /// <param name="locations">The last known remote content locations.</param>
    public ContentLocations(string zoneUri, ContentLocation defaultLocation, AgentContentServer[] locations)
    {
        this.zoneUri = zoneUri;
        this.defaultLocation = defaultLocation;
        UpdateLocations(locations, true);
    }

    /// <summary>
    /// Merges a fresh set of locations, preserving the availability state of locations that are
    /// already known. Keeping the existing <see cref="ContentLocation"/> instance is what lets a
    /// temporary outage out-live a poll: its expiry timestamp survives instead of being wiped.
    /// </summary>
    internal void UpdateLocations(IList<AgentContentServer> remoteLocations, bool initial = false)
    {
        lock (locations_lock)
        {
            List<ContentLocation> oldLocations = locations;
            DateTime now = DateTime.UtcNow;

            List<ContentLocation> newLocations = new();

            foreach (AgentContentServer remote in remoteLocations)
            {
                ContentLocation? existing = null;

                foreach (ContentLocation l in oldLocations)
                {
                    if (l.Uri.Equals(remote.uri))
                    {
                        existing = l;
                        break;
                    }
                }

                if (existing == null)
                {
                    existing = new ContentLocation();
                }
                else if (!existing.IsAvailable && existing.LastChecked + AbsenceDuration < now)
                {
                    // Availability has expired. Already-reachable locations are left untouched so
                    // that re-reading the same locations does not disrupt a transfer that is in
                    // flight on another thread.
                    existing.MarkUnavailable("expired");
                }

                existing.Load(remote);
                newLocations.Add(existing);
            }

            // The zone default is always included.
            defaultLocation.MarkUnavailable("expired");
            newLocations.Add(defaultLocation);

            newLocations.Sort(static (a, b) => a.Priority.CompareTo(b.Priority));

            if (LogManager.HasLogLevel(LogLevel.Verbose))
            {
                List<String> infoLines = new List<string>();

                if (initial)
                {
                    infoLines.Add($"  Initialization of {zoneUri} with");
                }
                else
                {
                    infoLines.Add($"Reinitialization of {zoneUri} with");
                }

                foreach (var item in newLocations)
                {
                    infoLines.Add($"  {item.Uri}     {item.Priority}     {item.Auth}");
                }

                LogManager.Write(LogLevel.Verbose, infoLines);
            }

            locations = newLocations;
        }
    }

    /// <summary>
    /// Resets the availability of every location, so the next iteration retries them all.
    /// </summary>
    public void ResetAvailability(String reason)
    {
        foreach (var item in locations)
        {
            item.MarkUnavailable(reason);
        }
    }

    /// <summary>
    /// Takes a thread-safe enumeration snapshot, ordered by availability and priority.
    /// </summary>
    /// <remarks>
    /// The copy carries its own, already sorted order, independent of whether a
    /// poll is installing a new list while the enumeration is being walked.
    /// </remarks>
    public IEnumerator<ContentLocation> GetEnumerator()
    {
        List<ContentLocation> current = locations;
        DateTime now = DateTime.UtcNow;

        List<ContentLocation> snapshot = new(current);

        snapshot.Sort(static (a, b) =>
        {
            // Available locations are always tried before unavailable ones; ties are broken by
            // priority.
            int c = b.IsAvailable.CompareTo(a.IsAvailable);
            if (c != 0) return c;

            if (!a.IsAvailable)
            {
                // Unavailable locations become eligible in the order their absence was recorded.
                c = a.LastChecked.CompareTo(b.LastChecked);
                if (c != 0) return c;
            }

            c = a.Priority.CompareTo(b.Priority);
            if (c != 0) return c;

            // Jitter for genuine ties, so that a fleet of identically-configured agents does not
            // stampede the same server.
            return Random.Next(16).CompareTo(Random.Next(16));
        });

        return snapshot.GetEnumerator();
    }
}
