/*
 * Keeps a zone's JSON web keys in memory, indexed by key id plus usage, and reloads the whole set
 * from the zone's server pool on a miss. Both lookups take the read lock first and move to the
 * write lock only on a miss. They check again under the write lock, so callers that miss at the
 * same time cause one reload. A reload replaces the dictionary, writes the keys back into the
 * keyset and commits the zone as System; a failed reload is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Galdezo.Agent.BLL;
using Galdezo.Jwt;
using Galdezo.Logger;

internal sealed class JsonWebKeyCache
{
    private readonly Zone _zone;
    /// <summary>
    /// Replaced wholesale by each reload. Entries are keyed "{kid}-{usage}", e.g. kid "a1" with
    /// usage "sig" gives "a1-sig".
    /// </summary>
    private volatile Dictionary<string, JsonWebKey> _keys;
    private readonly ReaderWriterLockSlim _keys_lock = new(LockRecursionPolicy.NoRecursion);
    private readonly JsonWebKeySet _keyset;
    /// <summary>
    /// Set by the first committed reload; after that GetKeysByUsage never fetches again, even if it
    /// finds no matching key.
    /// </summary>
    private bool _committed;

    internal JsonWebKeyCache(Zone zone, JsonWebKeySet keyset)
    {
        _zone = zone;
        _keyset = keyset;
        // The initial fill neither writes back into the keyset nor commits the zone.
        _updateCache(keyset, false);
    }

    private void _updateCache(JsonWebKeySet keys, bool commit = true)
    {
        // A null keyset or null key list gives an empty dictionary.
        Dictionary<string, JsonWebKey> cache = new Dictionary<string, JsonWebKey>(keys?.Keys?.Count ?? 0);
        if (keys?.Keys != null)
            foreach (JsonWebKey x in keys.Keys)
            {
                // If two keys share id and usage, the later one wins.
                cache[$"{x.Id}-{x.Usage}"] = x;
            }
        _keys = cache;

        if (commit)
        {
            _keyset.Keys = keys.Keys;
            _zone.Commit(EnvironmentContextToken.System);
            _committed = true;
        }
    }

    public JsonWebKey GetKey(string kid, string usage)
    {
        string key = $"{kid}-{usage}";

        // occassionally, we get multiple JWTs that hit this method, but where the object hasn't been committed yet... 
        _keys_lock.EnterReadLock();

        try
        {
            if (_keys.TryGetValue(key, out JsonWebKey jwk))
                return jwk;
        }
        finally
        {
            _keys_lock.ExitReadLock();
        }

        _keys_lock.EnterWriteLock();

        try
        {
            // Another writer may have reloaded between leaving the read lock and entering the
            // write lock.
            if (_keys.TryGetValue(key, out JsonWebKey jwk))
            {
                return jwk;
            }

            JsonWebKeySet keys = _zone.ServerPool.GetKeySet();
            _updateCache(keys);
            LogManager.Write(LogLevel.Debug, $"Reloaded keys from core...");

            if (!_keys.TryGetValue(key, out jwk))
            {
                // A null entry makes later lookups of this pair return null from the cache until a
                // reload replaces the dictionary.
                _keys.Add(key, null); // to avoid constant queries...
            }

            return jwk;
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, "Unable to load keys from core", e);
            throw;
        }
        finally
        {
            _keys_lock.ExitWriteLock();
        }
    }

    public List<JsonWebKey> GetKeysByUsage(string usage)
    {
        _keys_lock.EnterReadLock();

        try
        {
            // Fetches only when no reload has committed and the cache is empty; a non-empty
            // initial set is served even when no key has this usage.
            if (_committed || _keys.Count > 0)
            {
                return _collect(usage);
            }
        }
        finally
        {
            _keys_lock.ExitReadLock();
        }

        _keys_lock.EnterWriteLock();

        try
        {
            if (_committed || _keys.Count > 0)
            {
                // keys were added outside the write lock...
                return _collect(usage);
            }

            JsonWebKeySet keys = _zone.ServerPool.GetKeySet();
            _updateCache(keys);
            LogManager.Write(LogLevel.Debug, $"Reloaded keys from core...");

            return _collect(usage);
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, "Unable to load keys from core", e);
            throw;
        }
        finally
        {
            _keys_lock.ExitWriteLock();
        }
    }

    private List<JsonWebKey> _collect(string usage)
    {
        List<JsonWebKey> charged = new List<JsonWebKey>();
        foreach (KeyValuePair<string, JsonWebKey> kv in _keys)
        {
            // Skips the null entries left by GetKey; SameUsage decides whether a key matches.
            if (kv.Value != null && kv.Value.SameUsage(usage)) charged.Add(kv.Value);
        }

        return charged;
    }
}
