using System;
using System.Collections.Generic;
using System.Xml;

namespace Galdezo.WindowsApp
{
    /// <summary>
    /// AppxManifest.xml: the package identity and its applications.
    /// </summary>
    public sealed class PackageManifest
    {
        public Identity Identity { get; }
        public IReadOnlyList<Application> Applications { get; }

        internal PackageManifest(XmlDocument document)
        {
            XmlElement root = document.DocumentElement;
            Identity = new Identity(WindowsApp.Child(root, "Identity"));
            List<Application> applications = new List<Application>();
            if (WindowsApp.Child(root, "Applications") is XmlElement list)
            {
                foreach (XmlNode node in list.ChildNodes)
                {
                    if (node is XmlElement element && element.LocalName == "Application")
                    {
                        applications.Add(new Application(element.GetAttribute("Id")));
                    }
                }
            }
            Applications = applications;
        }
    }

    public sealed class Application
    {
        public string Id { get; }

        internal Application(string id)
        {
            Id = id;
        }
    }

    /// <summary>
    /// AppxBundleManifest.xml: the bundle identity and the packages it holds.
    /// </summary>
    public sealed class BundleManifest
    {
        public Identity Identity { get; }
        public IReadOnlyList<BundlePackage> Packages { get; }

        internal BundleManifest(XmlDocument document)
        {
            XmlElement root = document.DocumentElement;
            Identity = new Identity(WindowsApp.Child(root, "Identity"));
            List<BundlePackage> packages = new List<BundlePackage>();
            if (WindowsApp.Child(root, "Packages") is XmlElement list)
            {
                foreach (XmlNode node in list.ChildNodes)
                {
                    if (node is XmlElement element && element.LocalName == "Package")
                    {
                        packages.Add(new BundlePackage(Enum.Parse<PackageType>(element.GetAttribute("Type"), true), element.GetAttribute("FileName")));
                    }
                }
            }
            Packages = packages;
        }
    }

    public sealed class BundlePackage
    {
        public PackageType Type { get; }
        public string FileName { get; }

        internal BundlePackage(PackageType type, string fileName)
        {
            Type = type;
            FileName = fileName;
        }
    }
}
