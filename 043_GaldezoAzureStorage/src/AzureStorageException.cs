/*
 * Turns a failed storage-service web request into an exception that carries the service error
 * code, a message and the HTTP status. TryParseResponse succeeds only when the response has a
 * non-empty error-code header. It then reads a small XML error body: the Code and Message elements
 * override the header code and the transport message, and every other element is copied into the
 * exception's Data dictionary. If reading the body fails, the failure is swallowed and the header
 * code and original message are still reported.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Galdezo.AzureStorage
{
    public class AzureStorageException : Exception
    {
        private string code;

        public string Code {
            get => code;
            private set => code = value;
        }

        /// <summary>
        /// The HTTP status of the failed request.
        /// </summary>
        public HttpStatusCode HttpStatus { get; private set; }

        internal AzureStorageException( string code, string message, Exception innerException ) :
            base( message, innerException )
        {
            Code = code;
        }

        /// <summary>
        /// Returns false with a null out value when there is no response or the error-code header
        /// is empty; otherwise it always builds an exception and returns true.
        /// </summary>
        internal static bool TryParseResponse( WebException webException, out AzureStorageException storageException )
        {
            storageException = null;

            if( string.IsNullOrEmpty( webException.Response?.Headers.Get( AzureStorageService.HeaderNameErrorCode ) ) )
            {
                return false;
            }

            Dictionary<object, object> XmlErrors = new Dictionary<object, object>();

            string code = webException.Response.Headers.Get( AzureStorageService.HeaderNameErrorCode );
            string message = webException.Message;
            // The body is read only when Content-Length is 1 to 65535 bytes. An unknown length
            // (-1), an empty body or one of 64 KiB or more skips parsing, so the header code and
            // the WebException message are used.
            if( webException.Response.ContentLength > 0 && (webException.Response.ContentLength < 64 * 1024) )
            {
                //try to parse the response stream
                try
                {
                    using( Stream s = webException.Response.GetResponseStream() )
                    {

                        // XmlReader.Create(Stream, XmlReaderSettings) is recommended instead of XmlTextReader otherwise the application will be vulnerable for XxE attack
                        using( var reader = XmlReader.Create( s, new XmlReaderSettings()
                        {
                            XmlResolver = null,
                        } ) )
                        {
                            // check if we are receiving valid xml
                            if( reader.MoveToContent() == XmlNodeType.Element )
                            {
                                // Throws if the root element is not named Error; the catch then
                                // keeps the values gathered so far.
                                reader.ReadStartElement( "Error" );

                                if( !reader.IsEmptyElement )
                                {
                                    // ReadElementContentAsString moves past each child, so the
                                    // loop stops at the first non-element node, normally the
                                    // closing Error tag.
                                    while( reader.MoveToContent() == XmlNodeType.Element )
                                    {
                                        string name = reader.Name;
                                        string value = reader.ReadElementContentAsString( reader.Name, "" );

                                        if( name == "Code" )
                                        {
                                            code = value;
                                        }
                                        else if( name == "Message" )
                                        {
                                            message = value;
                                        }
                                        else
                                        {
                                            // Add throws on a repeated element name, which ends
                                            // parsing through the catch; entries added before that
                                            // point are still copied into Data.
                                            XmlErrors.Add( name, value );
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    //don't care, we already have the basic information
                }
            }

            //construct the exception
            storageException = new AzureStorageException( code, message, webException );
            // Falls back to 0 when the response is not an HttpWebResponse.
            storageException.HttpStatus = ( webException.Response as HttpWebResponse )?.StatusCode ?? 0;
            foreach( KeyValuePair<object, object> entry in XmlErrors )
            {
                storageException.Data.Add( entry.Key, entry.Value );
            }

            return true;
        }
    }
}
