using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Galdezo.WindowsApp
{
    /// <summary>
    /// A package identity: read from a manifest's Identity element, or parsed from a package full name
    /// (Name_Version_Architecture_ResourceId_PublisherId) or family name (Name_PublisherId).
    /// </summary>
    public sealed class Identity
    {
        private const string PublisherIdAlphabet = "0123456789abcdefghjkmnpqrstvwxyz";

        public string Name { get; }
        public string Publisher { get; }
        public string PublisherId { get; }
        public Version Version { get; }
        public ProcessorArchitecture ProcessorArchitecture { get; }
        public string ResourceId { get; }

        /// <summary>
        /// True when the identity names one package (version and architecture), false for a family.
        /// </summary>
        public bool IsFullName { get; }

        public Identity(string name)
        {
            string[] parts = name.Split('_');
            if (parts.Length == 5)
            {
                Name = parts[0];
                Version = Version.Parse(parts[1]);
                ProcessorArchitecture = Enum.Parse<ProcessorArchitecture>(parts[2], true);
                ResourceId = parts[3];
                PublisherId = parts[4];
                IsFullName = true;
            }
            else if (parts.Length == 2)
            {
                Name = parts[0];
                PublisherId = parts[1];
            }
            else
            {
                throw new FormatException("Not a package full name or family name: " + name);
            }
        }

        internal Identity(XmlElement element)
        {
            Name = element.GetAttribute("Name");
            Publisher = element.GetAttribute("Publisher");
            PublisherId = GetPublisherId(Publisher);
            Version = Version.Parse(element.GetAttribute("Version"));
            string architecture = element.GetAttribute("ProcessorArchitecture");
            ProcessorArchitecture = architecture.Length == 0 ? ProcessorArchitecture.Neutral : Enum.Parse<ProcessorArchitecture>(architecture, true);
            ResourceId = element.GetAttribute("ResourceId");
            IsFullName = true;
        }

        /// <summary>
        /// The publisher id of a family name: the first 64 bits of the SHA-256 of the UTF-16 publisher,
        /// written 5 bits at a time in Crockford's base32.
        /// </summary>
        public static string GetPublisherId(string publisher)
        {
            byte[] hash = SHA256.HashData(Encoding.Unicode.GetBytes(publisher));
            ulong bits = 0;
            for (int i = 0; i < 8; i++)
            {
                bits = (bits << 8) | hash[i];
            }
            StringBuilder id = new StringBuilder(13);
            for (int shift = 59; shift >= -1; shift -= 5)
            {
                id.Append(PublisherIdAlphabet[(int)((shift >= 0 ? bits >> shift : bits << 1) & 0x1F)]);
            }
            return id.ToString();
        }

        public string ToFamilyName()
        {
            return Name + "_" + PublisherId;
        }

        public string ToFullName()
        {
            return Name + "_" + Version + "_" + ProcessorArchitecture.ToString().ToLowerInvariant() + "_" + ResourceId + "_" + PublisherId;
        }

        public override string ToString()
        {
            return IsFullName ? ToFullName() : ToFamilyName();
        }
    }
}
