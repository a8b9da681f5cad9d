/*
 * Uploads streams, single files or whole directories as content resources under the parent path
 * plus "/contents", and downloads them back to disk. A directory is first zipped into a temporary
 * file, uploaded from a read-only stream, and the temporary file is deleted in a finally block
 * whether or not the upload succeeds. Download either copies the content's Data stream into one
 * file, or, when extraction is asked for and the stored file name ends in ".galdezo", saves the
 * data to a temporary file and unpacks its zip entries under the target folder.
 */
using System;
using System.IO.Compression;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    public class Contents
    {
        private readonly RestClient context;
        private readonly string path;

        internal Contents(RestClient context, string path)
        {
            this.context = context;
            // Every request from this accessor starts from this path, so the parent's path must
            // not end with a slash.
            this.path = path + "/contents";
        }

        public Content Create(global::System.IO.Stream input, string filename = null)
        {
            return Create(input, 0, filename);
        }

        public Content Create(global::System.IO.Stream input, int size, string filename = null)
        {
            // A size of 0 adds no query string; for example size 512 posts to
            // ".../contents?size=512".
            return context.Create<Content>(path + (size != 0 ? "?size=" + size.ToString() : ""), input, filename);
        }

        public Content Create(string path, string filename = null)
        {
            return Create(path, 0, filename);
        }

        public Content Create(string path, int size, string filename = null)
        {
            // Directories are checked before files, so a path naming a folder is always zipped
            // rather than opened.
            if (global::System.IO.Directory.Exists(path))
            {
                var tempFile = global::System.IO.Path.GetTempPath();
                // GetTempPath ends with a separator, so the name becomes temp folder, a new GUID
                // and ".galdezo".
                tempFile = tempFile + Guid.NewGuid().ToString() + ".galdezo";
                try
                {
                    // The last argument is false, so archive entries are relative to the folder's
                    // contents and do not include the folder name itself.
                    global::System.IO.Compression.ZipFile.CreateFromDirectory(path, tempFile, global::System.IO.Compression.CompressionLevel.Optimal, false);

                    // The using disposes the stream when the return leaves it, before the finally
                    // block runs, so the file is closed when it is deleted.
                    using (var input = global::System.IO.File.Open(tempFile, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read, global::System.IO.FileShare.Read))
                        return Create(input, size, filename ?? ".zip");
                }
                finally
                {
                    if (global::System.IO.File.Exists(tempFile))
                        global::System.IO.File.Delete(tempFile);
                }
            }

            // A path that is neither a directory nor an existing file ends in a
            // FileNotFoundException that carries no file name.
            var stream = global::System.IO.File.Exists(path) ? global::System.IO.File.Open(path, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read, global::System.IO.FileShare.Read) : null;
            if (stream == null)
                throw new global::System.IO.FileNotFoundException();

            // Without a filename argument, the last segment of the path is sent, such as
            // "report.txt" for "C:\data\report.txt".
            using (stream)
                return Create(stream, size, filename ?? global::System.IO.Path.GetFileName(path));
        }

        public Content Get(Guid id)
        {
            return context.Get<Content>(path + "/" + id.ToString());
        }

        /// <summary>
        /// The id-based overloads first fetch the Content metadata with Get, then download it; the
        /// others default extract to false.
        /// </summary>
        public void Download(Guid id, string path)
        {
            Download(Get(id), path, false);
        }

        public void Download(Guid id, string path, bool extract)
        {
            Download(Get(id), path, extract);
        }

        public void Download(Content content, string path)
        {
            Download(content, path, false);
        }

        public void Download(Content content, string path, bool extract)
        {
            var input = content.Data;

            //check if extract .galdezo folder
            if (extract && content.FileName.EndsWith(".galdezo", StringComparison.OrdinalIgnoreCase))
            {
                if (!global::System.IO.Directory.Exists(path))
                    global::System.IO.Directory.CreateDirectory(path);

                // GetTempFileName creates an empty placeholder file, which is deleted here so that
                // the name can be re-created just below.
                var filename = global::System.IO.Path.GetTempFileName();
                global::System.IO.File.Delete(filename);

                using (var s = global::System.IO.File.Open(filename, global::System.IO.FileMode.Create, global::System.IO.FileAccess.ReadWrite, global::System.IO.FileShare.None))
                    input.CopyTo(s);

                var basePath = global::System.IO.Path.GetFullPath(path);
                // The trailing separator stops the prefix check from matching a sibling folder,
                // such as "C:\out2\x" against a base of "C:\out".
                if (!basePath.EndsWith(global::System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    basePath += global::System.IO.Path.DirectorySeparatorChar;

                using (var archive = global::System.IO.Compression.ZipFile.OpenRead(filename))
                {
                    foreach (var entry in archive.Entries)
                    {
                        global::System.IO.FileInfo info = new global::System.IO.FileInfo(global::System.IO.Path.Combine(basePath, entry.FullName));
                        // An entry like "..\evil.txt" resolves outside basePath and throws, and
                        // any entries extracted before it stay on disk.
                        if (!info.FullName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                            throw new global::System.IO.InvalidDataException("Archive entry '" + entry.FullName + "' is outside the target directory.");

                        // Runs for every entry, so folders named only by directory entries are
                        // created too.
                        global::System.IO.Directory.CreateDirectory(info.DirectoryName);
                        // Directory entries have an empty Name and give no file to write.
                        if (!String.IsNullOrEmpty(entry.Name))
                        {
                            // A read-only file already at the target would make the overwrite
                            // fail, so its attributes are reset first.
                            if (info.Exists && info.Attributes.HasFlag(global::System.IO.FileAttributes.ReadOnly))
                                global::System.IO.File.SetAttributes(info.FullName, global::System.IO.FileAttributes.Normal);

                            entry.ExtractToFile(info.FullName, true);
                        }
                    }
                }

                return;
            }

            // An existing directory receives a file named after the last segment of the content's
            // FileName; any other path is used as the output file itself.
            var outFilePath = global::System.IO.Directory.Exists(path) ? global::System.IO.Path.Combine(path, global::System.IO.Path.GetFileName(content.FileName) ?? (content.ID.ToString() + ".liquitdata")) : path;

            // FileMode.Create truncates an existing file, so the old content is fully replaced.
            using (var output = global::System.IO.File.Open(outFilePath, global::System.IO.FileMode.Create, global::System.IO.FileAccess.ReadWrite, global::System.IO.FileShare.None))
                input.CopyTo(output);
        }
    }
}
