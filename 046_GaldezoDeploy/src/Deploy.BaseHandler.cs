/*
 * Shared helpers for action and filter handlers. They build temporary file paths in one
 * machine-wide folder and turn content references into results from Agent.agent.GetContent.
 * Derived handlers reach the list-based Content lookups through their own Content overloads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.Deploy
{
    public abstract class BaseHandler
    {
        /// <summary>
        /// Computed once when the type is first used: a fixed Deploy\Temp path under the
        /// machine-wide application data folder.
        /// </summary>
        protected static readonly string tempPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galdezo Software", "Deploy", "Temp"));

        public BaseHandler()
        {
        }

        /// <summary>
        /// Creates the folder if it is missing, then returns a fresh random name in it; only the
        /// path is produced, not a file.
        /// </summary>
        public static string GetTempFile()
        {
            if (!Directory.Exists(tempPath))
                Directory.CreateDirectory(tempPath);

            return Path.Combine(tempPath, Path.GetRandomFileName());
        }

        public static string GetTempFile(string extension)
        {
            if (!Directory.Exists(tempPath))
                Directory.CreateDirectory(tempPath);

            // ChangeExtension replaces the random extension, so a random "k3x9q2ab.r7t" with "zip"
            // becomes "k3x9q2ab.zip".
            return Path.Combine(tempPath, Path.ChangeExtension(Path.GetRandomFileName(), extension));
        }

        /// <summary>
        /// Fetches content stored for the action itself, using the action's id as the content id
        /// and ContentType.Action.
        /// </summary>
        public static string Content(DeployContext context, Action action, string extension)
        {
            return Agent.agent.GetContent(context, new Content { contentId = action.actionId }, extension, ContentType.Action);
        }

        /// <summary>
        /// The loop does not stop at a hit, so if several items share the id, the last one is used.
        /// With no match, or a null list, a bare Content that carries only the id is requested
        /// instead.
        /// </summary>
        protected static string Content(DeployContext context, List<Content> contents, Guid contentId, string extension)
        {
            Content content = null;
            if (contents != null)
            {
                foreach (var item in contents)
                {
                    if (contentId.Equals(item.contentId))
                        content = item;
                }
            }

            return Agent.agent.GetContent(context, content ?? new Content { contentId = contentId }, extension, ContentType.Content);
        }

        /// <summary>
        /// Returns the content for the first item whose filename matches, ignoring case. With no
        /// match, or a null list, it returns null without calling the agent.
        /// </summary>
        protected static string Content(DeployContext context, List<Content> contents, string filename, string extension)
        {
            if (contents != null)
            {
                foreach (var item in contents)
                {
                    if (String.Equals(item.filename, filename, StringComparison.OrdinalIgnoreCase))
                        return Agent.agent.GetContent(context, item, extension, ContentType.Content);
                }
            }

            return null;
        }
    }
}
