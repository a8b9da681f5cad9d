/*
 * Wraps a text body as connector content under a file name, encoding it to UTF-8 once at
 * construction. Each GetStream call returns a new MemoryStream over those same bytes, so each
 * caller starts reading at position zero.
 */
using System.IO;
using System.Text;

namespace Galdezo.Server.Connector.MicrosoftRDS
{
    public class Content : Galdezo.Server.Connector.Content
    {
        private readonly Provider m_provider;
        private readonly byte[] m_content;

        public Content(Provider provider, string content, string filename)
        {
            m_provider = provider;
            m_content = Encoding.UTF8.GetBytes(content);
            Filename = filename;
        }

        public override Stream GetStream(ConnectorContext context)
        {
            return new MemoryStream(m_content);
        }
    }
}
