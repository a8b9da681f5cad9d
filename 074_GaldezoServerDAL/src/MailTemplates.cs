/*
 * Provides database access and an in-memory cache for mail templates, each keyed by its Guid.
 * Reads pass a cache behavior: Bypass queries the database directly and maps rows through read,
 * while any other behavior serves results from a dictionary kept by a CacheSynchronizer that calls
 * synchronize. synchronize keeps a static revision and either applies a delta of changed rows to a
 * copy of the current dictionary or rebuilds it from scratch. Writes (Add, Modify, Remove) go
 * straight to the database and never touch the dictionary themselves.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace Galdezo.Server.DAL {
    /// <summary>
    /// System mail template data access.
    /// </summary>
    public static class MailTemplates {
        /// <summary>
        /// Synchronization revision.
        /// </summary>
        private static long revision;

        /// <summary>
        /// Thread-safe cache synchronizer.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, MailTemplate>> synchronizer = new CacheSynchronizer<Dictionary<Guid, MailTemplate>>(synchronize);

        private static readonly string insert = "";
        private static readonly string selectSingle = "";
        private static readonly string selectMulti = "";
        private static readonly string sync = "";
        private static readonly string update = "";
        private static readonly string remove = "";

        /// <summary>
        /// Synchronizer invocation.
        /// </summary>
        private static Dictionary<Guid, MailTemplate> cache(CacheBehavior behavior) {
            // With an active cache scope, the dictionary is fetched through it under the
            // synchronizer's name, with the synchronizer as the factory; with no scope, or if the
            // scope yields null, the synchronizer is read directly. Because behavior is passed by
            // ref and also captured by the lambda, any change Get makes to it is what the factory
            // sees.
            return CacheScope.Current?.Get<Dictionary<Guid, MailTemplate>>(nameof(synchronizer), ref behavior, () => synchronizer.Value(behavior)) ??
                   synchronizer.Value(behavior);
        }
        /// <summary>
        /// Add mail template.
        /// </summary>
        public static void Add(MailTemplate data) {
            CacheScope.Process(out QueryOptions options);

            // Nullable text properties are sent as DBNull so they are stored as SQL NULL instead
            // of failing parameter conversion.
            Database.Execute(insert, options, new SqlParameter(nameof(MailTemplate.ID), data.ID), new SqlParameter(nameof(MailTemplate.Parent), data.Parent), new SqlParameter(nameof(MailTemplate.Builtin), data.Builtin), new SqlParameter(nameof(MailTemplate.Type), data.Type),
                                                                                                  new SqlParameter(nameof(MailTemplate.Base), data.Base ?? (object)DBNull.Value),
                                                                                                  new SqlParameter(nameof(MailTemplate.Description), data.Description ?? (object)DBNull.Value),
                                                                                                  new SqlParameter(nameof(MailTemplate.Settings), data.Settings ?? (object)DBNull.Value));
            // The stored timestamp is not read back after the insert, so the local version is set
            // to zero before committing.
            data.ObjectVersion = 0U;

            data.Commit();
        }
        /// <summary>
        /// Mail template data.
        /// </summary>
        /// <param name="id">Mail template ID.</param>
        /// <param name="behavior">Cache behavior.</param>
        /// <param name="access">Required access level.</param>
        public static MailTemplate Get(Guid id, CacheBehavior behavior, CacheAccess access) {
            // The cache scope may override both behavior and access before either is used.
            CacheScope.Process(ref behavior, ref access, out QueryOptions options);

            if (behavior == CacheBehavior.Bypass) {
                using (SqlDataReader reader = Database.Query(selectSingle, QueryHint.Default, options | QueryOptions.None, new SqlParameter(nameof(id), id))) {
                    if (reader.Read()) {
                        return read(reader, access);
                    }
                }
            } else {
                // Any behavior other than Bypass may trigger a synchronization before the lookup.
                if (cache(behavior).TryGetValue(id, out MailTemplate data)) {
                    // The caller gets the result of Instance for the requested access, not the
                    // dictionary entry itself.
                    return data.Instance<MailTemplate>(access);
                }
            }
            // Reached when the row or key is absent in either path.
            return null;
        }
        /// <summary>
        /// Enumerate child mail templates.
        /// </summary>
        /// <param name="parents">Parent folder identifiers.</param>
        /// <param name="behavior">Cache behavior.</param>
        /// <param name="access">Required access level.</param>
        public static IEnumerable<MailTemplate> List(ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access) {
            // As an iterator, nothing here runs until enumeration starts, and in the Bypass path
            // the reader stays open until enumeration finishes or the enumerator is disposed.
            CacheScope.Process(ref behavior, ref access, out QueryOptions options);

            if (behavior == CacheBehavior.Bypass) {
                using (SqlDataReader reader = Database.Query(selectMulti, QueryHint.Default, options | QueryOptions.None, TableTypeParameters.List(nameof(parents), parents))) {
                    while (reader.Read()) {
                        yield return read(reader, access);
                    }
                }
            } else {
                // The cached path scans every value and keeps those whose Parent is in parents, so
                // an empty collection yields nothing and repeated parent IDs do not repeat
                // results.
                foreach (MailTemplate value in cache(behavior).Values) {
                    if (parents.Contains(value.Parent)) {
                        yield return value.Instance<MailTemplate>(access);
                    }
                }
            }
        }



        /// <summary>
        /// Read from database.
        /// </summary>
        private static MailTemplate read(SqlDataReader reader, CacheAccess access) {
            // Expected columns: 0 ID, 1 Parent, 2 Type, 3 Builtin, 4 to 6 nullable Base,
            // Description and Settings, 7 timestamp.
            MailTemplate data = new MailTemplate(reader.GetGuid(0)) {
                Parent = reader.GetGuid(1),
                Type = reader.GetString(2),
                Builtin = reader.GetBoolean(3),
                Base = !reader.IsDBNull(4) ? reader.GetString(4) : null,
                Description = !reader.IsDBNull(5) ? reader.GetString(5) : null,
                Settings = !reader.IsDBNull(6) ? reader.GetString(6) : null,
                ObjectVersion = reader.GetTimestamp(7),
            };
            return data.InstanceSelf<MailTemplate>(access);
        }
        /// <summary>
        /// Synchronize data to cache.
        /// </summary>
        private static Dictionary<Guid, MailTemplate> synchronize(object _, Dictionary<Guid, MailTemplate> cache) {
            CacheScope.Process(out QueryOptions options);
            // With no existing dictionary the revision sent is zero, asking for a full load.
            using (SqlDataReader reader = Database.Query(sync, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter(nameof(revision), cache != null ? revision : 0U))) {
                if (!reader.Read()) {
                    throw new DalUnexpectedException("Query did not return result.");
                }

                revision = reader.GetInt64(0);
                // The second column marks a delta, but a delta is honored only when there is a
                // dictionary to apply it to.
                bool delta = reader.GetBoolean(1) && cache != null;
                if (!reader.NextResult()) {
                    // The revision is reset so that the next request with an existing dictionary
                    // starts again from zero instead of from a revision whose rows were never
                    // applied.
                    revision = 0U;
                    throw new DalUnexpectedException("Query did not return result set.");
                }

                int i = 0;
                while (reader.Read()) {
                    if (i++ == 0) {
                        // A new dictionary is built lazily on the first row, so the dictionary
                        // already handed out is never mutated. A delta copies it; a full load
                        // starts empty, sized to the old count. With no rows in a delta, the same
                        // dictionary is returned unchanged.
                        cache = delta ? new Dictionary<Guid, MailTemplate>(cache) : new Dictionary<Guid, MailTemplate>(cache?.Count ?? 0);
                    }

                    Guid key = reader.GetGuid(0);
                    // Column 1 is a change code whose first character selects the action, and
                    // column 2 onward holds the row in a different order from read: 2 Parent, 3
                    // Builtin, 4 Type, 5 to 7 nullable text, 8 timestamp.
                    switch (reader.GetString(1)[0]) {
                    case 'I':
                    case 'U':
                        cache[key] = new MailTemplate(key) {
                            Parent = reader.GetGuid(2),
                            Builtin = reader.GetBoolean(3),
                            Type = reader.GetString(4),
                            Base = !reader.IsDBNull(5) ? reader.GetString(5) : null,
                            Description = !reader.IsDBNull(6) ? reader.GetString(6) : null,
                            Settings = !reader.IsDBNull(7) ? reader.GetString(7) : null,
                            ObjectVersion = reader.GetTimestamp(8),
                        };
                        break;
                    case 'D':
                    default:
                        cache.Remove(key);
                        break;
                    }
                }
                if (i == 0 && !delta) {
                    // A full load with no rows means no templates exist, so an empty dictionary
                    // replaces the old one (or null).
                    cache = new Dictionary<Guid, MailTemplate>();
                }
            }
            return cache;
        }



        /// <summary>
        /// Modify mail template.
        /// </summary>
        public static void Modify(MailTemplate data) {
            // Only Description and Settings are written; other changed property names are ignored
            // here.
            ICollection<String> properties = data.Changed();
            if (properties.Count == 0) {
                return;
            }

            QueryBuilder builder = new QueryBuilder(update, new SqlParameter(nameof(MailTemplate.ID), data.ID));
            if (properties.Contains(nameof(MailTemplate.Description))) {
                builder.AddValue(nameof(MailTemplate.Description), data.Description ?? (object)DBNull.Value);
            }
            if (properties.Contains(nameof(MailTemplate.Settings))) {
                builder.AddValue(nameof(MailTemplate.Settings), data.Settings ?? (object)DBNull.Value);
            }

            CacheScope.Process(out QueryOptions options);

            // When no row is affected, Commit is skipped, so the object keeps its pending changes.
            if (Database.Execute(builder.ToString(), options, builder.Parameters) == 0) {
                return;
            }

            data.Commit();
        }
        /// <summary>
        /// Remove mail template definition.
        /// </summary>
        public static bool Remove(Guid id) {
            CacheScope.Process(out QueryOptions options);
            // True only when at least one row was deleted.
            return Database.Execute(remove, options, new SqlParameter(nameof(id), id)) > 0;
        }
    }
}
