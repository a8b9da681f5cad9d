/*
 * Keeps an in-memory registry of web sessions keyed by Guid, letting callers look a session up,
 * create one under a fresh id, add or re-token one for a known id, list a snapshot, or drop every
 * online session tied to a user session id. Every operation goes through one static reader-writer
 * lock, so all WebSessions instances share it. Reads take the read lock and changes take the write
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Galdezo.Agent.BLL
{
  public sealed class WebSessions
  {
    /// <summary>
    /// Static, so it guards the storage of every WebSessions instance at once; NoRecursion means a
    /// method must not call another locking method of this class while holding the lock.
    /// </summary>
    private static readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
    private readonly Zone zone;

    private readonly Dictionary<Guid, WebSession> storage = new Dictionary<Guid, WebSession>(1);

    internal WebSessions(Zone zone)
    {
      this.zone = zone;
    }


    internal WebSession GetSession(Guid id)
    {
      WebSession websession = null;

      Lock.EnterReadLock();
      try
      {
        if (storage.TryGetValue(id, out websession))
        {
          return websession;
        }
      }
      finally
      {
        Lock.ExitReadLock();
      }

      return websession;
    }


    internal WebSession CreateSession()
    {
      WebSession result = null;

      Lock.EnterWriteLock();
      try
      {
        Guid id;
        // Loops until the new Guid is absent from storage, so an existing session is never
        // overwritten.
        do
        {
          id = Guid.NewGuid();
        }
        while (this.storage.ContainsKey(id));
        this.storage[id] = result = new WebSession(id, null);
      }
      finally
      {
        Lock.ExitWriteLock();
      }

      return result;
    }


    /// <summary>
    /// Copies the pairs under the read lock and yields only after releasing it, so a caller
    /// enumerating slowly does not block writers.
    /// </summary>
    public IEnumerable<WebSession> List()
    {
      List<KeyValuePair<Guid, WebSession>> pairs;

      Lock.EnterReadLock();
      try
      {
        pairs = new List<KeyValuePair<Guid, WebSession>>(storage);
      }
      finally
      {
        Lock.ExitReadLock();
      }

      foreach (KeyValuePair<Guid, WebSession> pair in pairs)
      {
        yield return pair.Value;
      }
    }


    /// <summary>
    /// Returns the removed session keys; the matches are gathered first and removed in a second
    /// pass because a Dictionary cannot be modified while it is being enumerated.
    /// </summary>
    public Guid[] Logout(int sessionId)
    {
      List<Guid> result = new List<Guid>(storage.Count);

      Lock.EnterWriteLock();
      try
      {
        foreach (KeyValuePair<Guid, WebSession> pair in storage)
        {
          // A session with a null Context compares null to an int, which is false, so it is
          // skipped; offline sessions are kept even when the id matches.
          if (pair.Value.Context?.UserSession.ID == sessionId && !pair.Value.Offline)
          {
            result.Add(pair.Key); // Remember logout requests for websessions here
          }
        }
        foreach (Guid id in result)
        {
          storage.Remove(id);
        }
      }
      finally
      {
        Lock.ExitWriteLock();
      }

      return result.ToArray();
    }

    internal WebSession GetOrAddSession(Guid id, AccessToken accessToken)
    {
      WebSession webSession = null;

      Lock.EnterReadLock();
      try
      {
        if (storage.TryGetValue(id, out webSession))
        {
          webSession.ReplaceToken(accessToken);
          return webSession;
        }
      }
      finally
      {
        Lock.ExitReadLock();
      }

      // The read lock was released, so another caller may have added this id in between; the
      // re-check keeps whichever session was stored first.
      Lock.EnterWriteLock();
      try
      {
        if (!storage.TryGetValue(id, out webSession))
        {
          storage[id] = webSession = new WebSession(id, accessToken);
        }
      }
      finally
      {
        Lock.ExitWriteLock();
      }

      return webSession;
    }
  }
}
