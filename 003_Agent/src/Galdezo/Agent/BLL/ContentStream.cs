/*
 * Supplies the resumable download stream for one content item, drawing sources from a sorted
 * snapshot of the zone's content locations. GetStream walks that snapshot and gives each location
 * two consecutive tries through rotateToLocation, then takes a fresh snapshot once it runs out.
 * The base class reports failures through ResumableException and MaxAttemptsReached, which record
 * the error on the enumerator's current location. GetStream must have run before either callback,
 * since both dereference locationEnumerator.
 */
using System;
using System.Collections.Generic;
using Galdezo.Common;
using Galdezo.Logger;

namespace Galdezo.Agent.BLL;

/// <summary>
/// Gets a stream used in the <see cref="ResumableReadOnlyStream"/> for downloading
/// contents from a zone with all known locations as resume strategy.
/// </summary>
public sealed class ContentStream : ResumableReadOnlyStream
{
    private readonly Zone zone;
    private ContentLocation? rotateToLocation;
    private IEnumerator<ContentLocation>? locationEnumerator;
    private readonly Guid contentId;

    public ContentStream(Zone zone, Guid contentId, long length) : base(length)
    {
        this.zone = zone;
        this.contentId = contentId;
        // Allows twice as many resumes as there are locations, with a floor of ten: 3 locations
        // give max(6, 10) - 1 = 9, and 8 locations give 16 - 1 = 15.
        MaxResumes = Math.Max(zone.ContentLocations.Count * 2, 10) - 1;
        DelayBeforeResume = 1000;
        IncreaseDelayPerAttempt = false;
    }

    protected override System.IO.Stream? GetStream(long position)
    {
        // first try
        locationEnumerator ??= zone.ContentLocations.GetEnumerator();

        // A non-null rotateToLocation means the previous location still has its second try
        // pending, so it is reused before MoveNext advances; a location that opened on its first
        // try is therefore tried first again on the next resume.
        while (rotateToLocation != null || locationEnumerator.MoveNext())
        {
            ContentLocation contentLocation;

            if (rotateToLocation == null)
            {
                contentLocation = rotateToLocation = locationEnumerator.Current;
            }
            else
            {
                contentLocation = rotateToLocation;
                rotateToLocation = null;
            }

            var handler = ContentLocationHandler.Get(zone, contentLocation);

            if (handler == null)
            {
                LogManager.Write(LogLevel.Warning, $"Encountered unknown location handler {contentLocation.ResolvePlainUri(contentId)} connecting..");
            }
            else
            {
                if (position == 0)
                {
                    LogManager.Write(LogLevel.Verbose, $"Trying to download {contentLocation.ResolvePlainUri(contentId)}");
                }
                else
                {
                    LogManager.Write(LogLevel.Verbose, $"Trying to resume download {contentLocation.ResolvePlainUri(contentId)} at {Position}");
                }

                var s = handler.Open(contentId, position);

                if (s != null)
                {
                    contentLocation.MarkUnavailable("fine");
                    return s;
                }
            }
        }

        // Every location in this snapshot failed, so the next call takes a new, re-sorted snapshot
        // and the rotation starts over.
        locationEnumerator = null;

        // retrying
        return GetStream(position);
    }

    protected override void ResumableException(Exception ex)
    {
        // While rotateToLocation is set, the failed location still has a try pending and only a
        // warning is logged; otherwise the error is recorded on the location.
        if (rotateToLocation == null)
        {
            locationEnumerator!.Current?.MarkAvailable(ex);
        }
        else
        {
            LogManager.Write(LogLevel.Warning, "Error occured while resume of " + locationEnumerator!.Current?.Uri, ex);
        }
    }

    protected override void MaxAttemptsReached(Exception? lastEx)
    {
        if (lastEx != null)
        {
            if (locationEnumerator!.Current != null)
            {
                locationEnumerator.Current.MarkAvailable(lastEx);
            }
        }
    }
}
