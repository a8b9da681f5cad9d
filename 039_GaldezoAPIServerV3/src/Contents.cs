using System;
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
            this.path = path + "/contents";
        }

        public Content Create(global::System.IO.Stream input, string filename = null)
        {
            return Create(input, 0, filename);
        }

        public Content Create(global::System.IO.Stream input, int size, string filename = null)
        {
            return context.Create<Content>(path + (size != 0 ? "?size=" + size.ToString() : ""), input, filename);
        }

        public Content Create(string path, string filename = null)
        {
            return Create(path, 0, filename);
        }

        public Content Create(string path, int size, string filename = null)
        {
            if (System.IO.Directory.Exists(path))
            {
                var tempFile = System.IO.Path.GetTempPath();
                tempFile = tempFile + Guid.NewGuid().ToString() + ".galdezo";
                try
                {
                    System.IO.Compression.ZipFile.CreateFromDirectory(path, tempFile, System.IO.Compression.CompressionLevel.Optimal, false);

                    using (var input = System.IO.File.Open(tempFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                        return Create(input, size, filename ?? ".zip");
                }
                finally
                {
                    if (System.IO.File.Exists(tempFile))
                        System.IO.File.Delete(tempFile);
                }
            }

            var stream = System.IO.File.Exists(path) ? System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read) : null;
            if (stream == null)
                throw new System.IO.FileNotFoundException();

            using (stream)
                return Create(stream, size, filename ?? System.IO.Path.GetFileName(path));
        }

        public Content Get(Guid id)
        {
            return context.Get<Content>(path + "/" + id.ToString());
        }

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
                if (!System.IO.Directory.Exists(path))
                    System.IO.Directory.CreateDirectory(path);

                var filename = System.IO.Path.GetTempFileName();
                System.IO.File.Delete(filename);

                using (var s = System.IO.File.Open(filename, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                    input.CopyTo(s);

                var basePath = System.IO.Path.GetFullPath(path);
                if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    basePath += System.IO.Path.DirectorySeparatorChar;

                using (var archive = System.IO.Compression.ZipFile.OpenRead(filename))
                {
                    foreach (var entry in archive.Entries)
                    {
                        System.IO.FileInfo info = new System.IO.FileInfo(System.IO.Path.Combine(basePath, entry.FullName));
                        if (!info.FullName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                            throw new System.IO.InvalidDataException("Archive entry '" + entry.FullName + "' is outside the target directory.");

                        System.IO.Directory.CreateDirectory(info.DirectoryName);
                        if (!String.IsNullOrEmpty(entry.Name))
                        {
                            if (info.Exists && info.Attributes.HasFlag(System.IO.FileAttributes.ReadOnly))
                                System.IO.File.SetAttributes(info.FullName, System.IO.FileAttributes.Normal);

                            entry.ExtractToFile(info.FullName, true);
                        }
                    }
                }

                return;
            }

            var outFilePath = System.IO.Directory.Exists(path) ? System.IO.Path.Combine(path, System.IO.Path.GetFileName(content.FileName) ?? (content.ID.ToString() + ".liquitdata")) : path;

            using (var output = System.IO.File.Open(outFilePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                input.CopyTo(output);
        }
    }
}
