/*
 * Provider is a push connector whose helpers turn a package into objects for an SCCM session.
 * ExtractPackageContent walks the enabled distribute and install action sets of the package
 * version, writes each referenced content stream into a target folder (unpacking dependency
 * content as a zip archive), and wraps that folder with session.CreateContentFromFolder.
 * SetPackageProperties copies package metadata onto a new application object and reads the
 * language from the configuration stored by Initialize, so Initialize must run first. The filter
 * helpers each scan filter sets for the first filter of a given type, operator and setting and
 * return its values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

using Galdezo.Common;

namespace Galdezo.Server.Connector.MicrosoftSCCM
{
    public partial class Provider : ConnectorPush<Provider.Config>
    {
        /// <summary>
        /// Set only by Initialize; null until then.
        /// </summary>
        private Config configuration;

        public override FeatureFlags Features => FeatureFlags.IsPush;

        protected override void Initialize(Config config)
        {
            configuration = config;
        }

        /// <summary>
        /// Strips every case-insensitive occurrence of the five extensions anywhere in the name,
        /// not just at the end; for example "Setup.EXE" becomes "Setup" and "tool.msi.zip" becomes
        /// "tool".
        /// </summary>
        private static string ReplaceIgnoreCase(string name)
        {
            return name
                .Replace(".zip", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(".exe", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(".msi", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(".bat", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(".cmd", string.Empty, StringComparison.OrdinalIgnoreCase)
                ;
        }

        /// <summary>
        /// Resolves relativePath against basePath and throws IOException when the result leaves
        /// that folder. For example, base "C:\pkg" with "a\b.txt" gives "C:\pkg\a\b.txt", while
        /// "..\x" resolves to "C:\x" and throws.
        /// </summary>
        private static string CombineWithinFolder(string basePath, string relativePath)
        {
            var baseFull = Path.GetFullPath(basePath);
            // The trailing separator keeps a sibling such as "C:\pkg2" from passing the prefix
            // test against "C:\pkg".
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseFull += Path.DirectorySeparatorChar;
            }

            var full = Path.GetFullPath(Path.Combine(baseFull, relativePath));
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Path '" + relativePath + "' resolves outside of the target folder.");
            }

            return full;
        }

        /// <summary>
        /// True when the text Method.Exec appears anywhere in filter, ignoring case.
        /// </summary>
        private static bool ContainsIgnoreCase(string filter)
        {
            return (filter.IndexOf(Method.Exec, StringComparison.OrdinalIgnoreCase) != -1); ;
        }

        /// <summary>
        /// Returns null when no file was written; otherwise it returns the session content built
        /// from the folder at path.
        /// </summary>
        private object ExtractPackageContent(SCCM session, ConnectorContext ctx, Package package, string path, Impersonator impersonator)
        {
            var hasDownloaded = false;

            foreach (var actionSet in package.Version.ActionSets)
            {
                // Null or disabled action sets and any set type other than Distribute or Install
                // are skipped.
                if (actionSet != null && actionSet.Enabled)
                {
                    if (actionSet.Type == ActionSetType.Distribute || actionSet.Type == ActionSetType.Install)
                    {
                        foreach (var action in actionSet.Actions)
                        {
                            Content content = null;
                            var preEx = false;
                            string fileName = null;

                            // The action type is lower-cased before it is matched, and action
                            // types other than those listed leave content null, so nothing is
                            // written for them.
                            switch (action.Type.ToLower())
                            {
                                // Dependency content is flagged preEx so that it is downloaded to
                                // a temporary file and unpacked as a zip below, rather than
                                // written under its own name.
                                case ActionType.Dependency:
                                    {
                                        foreach (var attr in action.Attributes)
                                        {
                                            if (attr.Name.Equals(AttributeName.Content, StringComparison.OrdinalIgnoreCase))
                                            {
                                                content = attr.Entity as Content;
                                                preEx = true;

                                                // A string Name setting on the attribute overrides
                                                // the content's own Filename; if the setting is
                                                // missing or not a string, fileName falls back to
                                                // content.Filename. Either break stops at the first
                                                // Content attribute.
                                                if (attr.Settings.TryGetValue(AttributeSetting.Name, out var name) && (fileName = name as string) != null)
                                                {
                                                    break;
                                                }

                                                fileName = content?.Filename;
                                                break;
                                            }
                                        }
                                    }
                                    break;
                                // Execute, Detection and Validation content is written directly
                                // into the folder under fileName.
                                case ActionType.Execute:
                                case ActionType.Detection:
                                case ActionType.Validation:
                                    {
                                        foreach (var attr in action.Attributes)
                                        {
                                            if (attr.Name.Equals(AttributeName.Content, StringComparison.OrdinalIgnoreCase))
                                            {
                                                content = attr.Entity as Content;

                                                if (attr.Settings.TryGetValue(AttributeSetting.Name, out var name) && (fileName = name as string) != null)
                                                {
                                                    break;
                                                }

                                                fileName = content?.Filename;
                                                break;
                                            }
                                        }
                                    }
                                    break;
                            }

                            if (content != null && !string.IsNullOrWhiteSpace(fileName))
                            {
                                // The destination is either a fresh temporary file for an archive
                                // or fileName resolved inside path, which throws if the name
                                // escapes the folder.
                                var fwrk = (preEx ? Path.GetTempFileName() : CombineWithinFolder(path, fileName));

                                Directory.CreateDirectory(path);
                                try
                                {
                                    // Impersonation is paused only while the content stream is
                                    // opened and resumed before the local file is written.
                                    impersonator.Pause();

                                    using (var stream = content.GetStream(ctx))
                                    {
                                        impersonator.Resume();

                                        using (var file = File.Open(fwrk, FileMode.Create, FileAccess.Write, FileShare.None))
                                        {
                                            stream.CopyTo(file);
                                        }

                                        hasDownloaded = true;
                                    }
                                }
                                finally
                                {
                                    // If GetStream throws before the Resume above, impersonation
                                    // would stay paused; this restores it on every path out of the
                                    // try block.
                                    if (!impersonator.Active)
                                    {
                                        impersonator.Resume();
                                    }
                                }

                                if (preEx)
                                {
                                    using (var zipFile = ZipFile.OpenRead(fwrk))
                                    {
                                        foreach (var entry in zipFile.Entries)
                                        {
                                            // Each entry name goes through CombineWithinFolder, so
                                            // an entry that resolves outside path throws and the
                                            // remaining entries are not extracted.
                                            var fw = new FileInfo(CombineWithinFolder(path, entry.FullName));

                                            Directory.CreateDirectory(fw.DirectoryName);

                                            // Entries with an empty Name are directory entries;
                                            // only their folder is created.
                                            if (!string.IsNullOrEmpty(entry.Name))
                                            {
                                                // An existing read-only file is reset to Normal so
                                                // the overwriting extraction does not fail.
                                                if (fw.Exists && fw.Attributes.HasFlag(System.IO.FileAttributes.ReadOnly))
                                                {
                                                    File.SetAttributes(fw.FullName, System.IO.FileAttributes.Normal);
                                                }

                                                entry.ExtractToFile(fw.FullName, true);

                                                hasDownloaded = true;
                                            }
                                        }
                                    }

                                    // The temporary archive is removed only after extraction
                                    // succeeds; an exception in the loop above leaves it behind.
                                    File.Delete(fwrk);
                                }
                            }
                        }
                    }
                }
            }

            if (!hasDownloaded) { return null; }

            return session.CreateContentFromFolder(path);
        }

        private object SetPackageProperties(SCCM session, Package package)
        {
            // The application object is dynamic, so a property name that does not exist fails only
            // at run time.
            dynamic app = session.NewApplication();

            // DisplayName is preferred, and Name is used when it is null.
            app.Name = package.DisplayName ?? package.Name;
            // Reads the configuration field, so this throws if Initialize has not set it.
            app.Keyword = configuration.language;
            app.Description = package.Description;
            app.VersionInfo = package.Version.Description;

            // A null or zero-length icon array leaves the icon unset.
            if (package.Icon != null && package.Icon.Length > 0)
            {
                app.Icon = session.CreateIconFromBytes(package.Icon);
            }

            return app;
        }

        /// <summary>
        /// Returns the Value setting of the first Registry filter using the Equal operator whose
        /// setting is a non-empty string, searching sets in order, or null when Sets is null or
        /// nothing matches.
        /// </summary>
        private string GetFirstFilterSetting(Filters filter)
        {
            if (filter.Sets == null)
            {
                return null;
            }

            foreach (var set in filter.Sets)
            {
                if (filter.Sets != null)
                {
                    foreach (var f in set.Filters)
                    {
                        if (f.Type.Equals(FilterType.Registry, StringComparison.OrdinalIgnoreCase) && f.Operator == FilterOperator.Equal && f.Settings.TryGetValue(FilterSetting.Value, out var val))
                        {
                            var value = val as string;
                            if (value != null && !string.IsNullOrEmpty(value))
                            {
                                return value;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the first Value filter with the NotEqual operator that has a non-empty string Path
        /// setting; path receives that setting and value the filter's Value. Both outputs stay null
        /// when it returns false.
        /// </summary>
        private bool TryGetPrimaryFilter(Filters filter, out string path, out string value)
        {
            path = null;
            value = null;

            if (filter.Sets == null)
            {
                return false;
            }

            foreach (var set in filter.Sets)
            {
                if (filter.Sets != null)
                {
                    foreach (var f in set.Filters)
                    {
                        if (f.Type.Equals(FilterType.Value, StringComparison.OrdinalIgnoreCase) && f.Operator == FilterOperator.NotEqual && f.Settings.TryGetValue(FilterSetting.Path, out var val))
                        {
                            var filename = val as string;
                            if (filename != null && !string.IsNullOrEmpty(filename))
                            {
                                path = filename;
                                value = f.Value;
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same search as TryGetPrimaryFilter, but for File filters with the NotEqual operator,
        /// using the Name setting as path.
        /// </summary>
        private bool TryGetSecondaryFilter(Filters filter, out string path, out string value)
        {
            path = null;
            value = null;

            if (filter.Sets == null)
            {
                return false;
            }

            foreach (var set in filter.Sets)
            {
                if (filter.Sets != null)
                {
                    foreach (var f in set.Filters)
                    {
                        if (f.Type.Equals(FilterType.File, StringComparison.OrdinalIgnoreCase) && f.Operator == FilterOperator.NotEqual && f.Settings.TryGetValue(FilterSetting.Name, out var val))
                        {
                            var filename = val as string;
                            if (filename != null && !string.IsNullOrEmpty(filename))
                            {
                                path = filename;
                                value = f.Value;
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
