/*
 * Uploads a file from the client to the server pool. The constructor expands variables in the path
 * and captures the environment token. Execute has the user host prepare the upload, which yields a
 * temporary path and a file name, then opens that file read-only and sends it. It returns the
 * upload id under bid and the name under name. The file at the current path is deleted in the
 * finally block.
 */
using System.Collections.Generic;

using System.IO;
using System.Net.Http;
using System.Net.Mime;

using Galdezo.Agent.Shared;
using Galdezo.WebServer;



namespace Galdezo.Agent.BLL.TaskHandlers
{

    /// <summary>
    /// Upload content from client to server
    /// </summary>
    public sealed class UploadContent : Task
    {

        private EnvironmentContextToken _context;

        private readonly string _path;

        public string Path
        {

            get
            {

                return _path;

            }

        }

        public UploadContent(
            ExecuteContext context,
            string path
        )
        :
        base( context )
        {

            // Parsed once here, so later variable changes do not affect the path.
            _path = Context.Variables.Parse( path );

            Context.Progress.Action = "Copying content from client to server: " + Path + "...";

            _context = EnvironmentContextToken.Get( Context );

        }

        protected override Dictionary<string, object>? Execute()
        {

            string mime, file;

            var path = Path;

            try
            {

                var result = _context.UserHost.PrepareUpload( path );

                // Reassigned so the finally block deletes the prepared file.
                path = result.TempPath;

                file = result.FileName;

                // Plain file results are sent as an octet stream; any other type takes its MIME
                // type from the extension of the prepared path.
                mime = result.Type == PrepareUploadResult.FileType.File ? MediaTypeNames.Application.Octet : MimeTypes.GetMimeByExtension( System.IO.Path.GetExtension( path ) ).Type;

                // The using declaration closes the stream when the try block exits, before the
                // finally block deletes the file.
                using var stream = File.Open( path, FileMode.Open, FileAccess.Read, FileShare.Read );

                // The id returned by the server pool is what callers get back as bid.
                var bid = _context.Zone.ServerPool.UploadContent( file, stream, contentType: mime );

                return new Dictionary<string, object>
                {

                    { "bid", bid },
                    { "name", file }

                };

            }
            finally
            {

                File.Delete( path );

            } // finally

        }

    } // UploadContent

} // Galdezo.Agent.BLL.TaskHandlers
