using System;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace Galdezo.WindowsApp
{
    /// <summary>
    /// An AppX/MSIX package or bundle file, opened as the zip it is; its manifest is read on load.
    /// </summary>
    public abstract class WindowsApp : IDisposable
    {
        private const string PackageManifestName = "AppxManifest.xml";
        private const string BundleManifestName = "AppxMetadata/AppxBundleManifest.xml";

        private protected readonly ZipArchive archive;

        protected WindowsApp(ZipArchive archive)
        {
            this.archive = archive;
        }

        public abstract bool IsBundle { get; }
        public abstract Identity Identity { get; }

        public static WindowsApp Load(Uri uri)
        {
            return Load(uri.LocalPath);
        }

        public static WindowsApp Load(string path)
        {
            ZipArchive archive = ZipFile.OpenRead(path);
            try
            {
                if (archive.GetEntry(BundleManifestName) is ZipArchiveEntry bundle)
                {
                    return new Bundle(archive, new BundleManifest(ReadXml(bundle)));
                }
                if (archive.GetEntry(PackageManifestName) is ZipArchiveEntry package)
                {
                    return new Package(archive, new PackageManifest(ReadXml(package)));
                }
                throw new InvalidDataException("Not an app package or bundle: " + path);
            }
            catch
            {
                archive.Dispose();
                throw;
            }
        }

        private static XmlDocument ReadXml(ZipArchiveEntry entry)
        {
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (Stream stream = entry.Open())
            {
                document.Load(stream);
            }
            return document;
        }

        /// <summary>
        /// The first child element of the given local name (manifests differ in namespace by schema version).
        /// </summary>
        internal static XmlElement Child(XmlElement parent, string localName)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement element && element.LocalName == localName)
                {
                    return element;
                }
            }
            return null;
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }

    /// <summary>
    /// A single package (.appx/.msix) with its AppxManifest.xml.
    /// </summary>
    public sealed class Package : WindowsApp
    {
        public PackageManifest Manifest { get; }

        internal Package(ZipArchive archive, PackageManifest manifest) : base(archive)
        {
            Manifest = manifest;
        }

        public override bool IsBundle { get { return false; } }
        public override Identity Identity { get { return Manifest.Identity; } }
    }

    /// <summary>
    /// A bundle (.appxbundle/.msixbundle) with its AppxBundleManifest.xml; its packages are opened with Open.
    /// </summary>
    public sealed class Bundle : WindowsApp
    {
        public BundleManifest Manifest { get; }

        internal Bundle(ZipArchive archive, BundleManifest manifest) : base(archive)
        {
            Manifest = manifest;
        }

        public override bool IsBundle { get { return true; } }
        public override Identity Identity { get { return Manifest.Identity; } }

        /// <summary>
        /// Opens a package of the bundle by its FileName (names in the zip are escaped as in a URI).
        /// </summary>
        public Stream Open(string fileName)
        {
            ZipArchiveEntry entry = archive.GetEntry(fileName) ?? archive.GetEntry(Uri.EscapeDataString(fileName));
            if (entry == null)
            {
                throw new FileNotFoundException("Not in the bundle: " + fileName, fileName);
            }
            return entry.Open();
        }
    }
}
