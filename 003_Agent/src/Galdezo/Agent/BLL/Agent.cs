/*
 * Holds process-wide agent state and exposes stored content files as REST entities and streams.
 * The static Agent class keeps one shared REST model, a few settings and three registries that
 * Initialize creates. Attribute wraps a data-layer attribute for the REST layer. Content checks
 * whether its file on disk matches the recorded state, size and SHA256 hash. EnsureFetched starts
 * or joins a single ContentFetch task per instance when the file is not usable. WriteContent
 * copies an incoming stream to disk, can resume a partial download, and persists each state change
 * through DAL.Contents.Modify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Galdezo.Agent.Shared;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.Common;
using Galdezo.Agent.DAL;
using Galdezo.Rest.Model;
using Galdezo.DAL;
using Galdezo.Cache;
using SixLabors.ImageSharp;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Static holder for agent-wide state; Initialize must run before Sessions, TaskRegistry or
    /// LoadedModules are read, since they stay null until then.
    /// </summary>
    public static class Agent
    {
        /// <summary>
        /// One model instance for the whole process, handed to internal callers through ApiModel.
        /// </summary>
        private static readonly RestModel model = new RestModel();
        private static bool isOfflineUIAvailable = false;
        private static DeploymentMode deploymentMode = default;
        public delegate void ReloadWebServerDecl();
        /// <summary>
        /// Callback that stays null until a host assigns it through ReloadWebServer.
        /// </summary>
        private static ReloadWebServerDecl reloadWebServer;
        internal static RestModel ApiModel => model;
        /// <summary>
        /// Flags if the offline client user interface is available to be sent to the client
        /// </summary>
        public static bool IsOfflineUIAvailable {
            get => isOfflineUIAvailable;
            set => isOfflineUIAvailable = value;
        }
        public static Shared.DeploymentMode DeploymentMode {
            get => deploymentMode;
            set => deploymentMode = value;
        }
        public static ReloadWebServerDecl ReloadWebServer {
            get => reloadWebServer;
            set => reloadWebServer = value;
        }
        internal static UserSessions Sessions {
            get; private set;
        }
        internal static Tasks TaskRegistry { get; private set; }

        internal static Modules LoadedModules { get; private set; }
        /// <summary>
        /// Each call replaces all three registries with new instances, so anything registered in
        /// the earlier instances is no longer reachable through these properties.
        /// </summary>
        internal static void Initialize()
        {
            Sessions = new UserSessions();
            TaskRegistry = new Tasks();
            LoadedModules = new Modules();
        }
    }

    /// <summary>
    /// Read-only REST view over a data-layer attribute; ID and Settings are read through to the
    /// wrapped object, while Link is converted once in the constructor.
    /// </summary>
    public sealed class Attribute : Shared.Attribute
    {
        private readonly DAL.Attribute attribute;
        private readonly Shared.EntityRef link;
        public override string ID => attribute.ID;
        public override Shared.EntityRef Link => link;
        public override Dictionary<string, object> Settings => attribute.Settings;
        internal Attribute(DAL.Attribute attribute)
        {
            this.attribute = attribute;
            link = EntityRef.Create(attribute.Link);
        }
        /// <summary>
        /// Builds a data-layer attribute from an API attribute; the explicit Settings cast throws
        /// InvalidCastException when the value is non-null but not a Dictionary&lt;string,
        /// object&gt;.
        /// </summary>
        internal static DAL.Attribute ToDataAttribute(Galdezo.API.ServerAgent.V1.Attribute attribute)
        {
            return new DAL.Attribute
            {
                ID = attribute.ID,
                Link = EntityRef.Create(attribute.Link),
                Settings = (Dictionary<string, object>)attribute.Settings,
            };
        }
    }

    public sealed class Content : Entity<Guid, DAL.Content>, IRestStreamProvider
    {
        /// <summary>
        /// Guards every read and replacement of fetchTask in EnsureFetched, so concurrent callers
        /// agree on one fetch.
        /// </summary>
        private readonly object tasklock = new object();
        /// <summary>
        /// The fetch currently in flight for this content, or null when none is active; volatile so
        /// threads see replacements without holding the lock.
        /// </summary>
        private volatile TaskHandlers.ContentFetch fetchTask;
        /// <summary>
        /// 81920-byte buffer used for every read and write in WriteContent.
        /// </summary>
        private const int BUFF_SIZE = 81920;
        private long accessedAt;
        /// <summary>
        /// Caches a successful Verify so later calls skip hashing unless forced.
        /// </summary>
        private bool verified;
        protected override AuthorizationType Authorization => AuthorizationType.Parent;
        /// <summary>
        /// Looked up again on each access; FilePath, the icon methods and the Stream annotation all
        /// cast it to Zone, which throws if the parent is another entity type.
        /// </summary>
        public override Entity Parent => Zones.FindById(EnvironmentContextToken.Current, this.data.Parent, CacheBehavior.Valid, CacheAccess.Read);
        [RestProperty]
        public ContentState State => (ContentState)data.State;
        [RestProperty]
        public string Hash => hash;
        [RestProperty]
        public long Size => data.Size;
        [RestProperty]
        public string ContentType => mime;
        [RestProperty]
        public DateTime Modified => data.ModifiedAt;
        [RestProperty]
        public string Filename => data.FileName;

        bool IRestStreamProvider.AllowCompression => false;
        bool IRestStreamProvider.PreventCaching => false;
        long IRestStreamProvider.Length => Size;
        DateTime IRestStreamProvider.LastModified => Modified;
        string IRestStreamProvider.FileName => Filename;
        internal long BytesWritten => Interlocked.Read(ref accessedAt);
        internal string FilePath => ((Zone)Parent).Contents.GetFilePath(ID);
        private readonly string hash;
        private readonly string mime;
        /// <summary>
        /// The hash is stored as upper-case hex without separators: bytes 0xAB, 0x01 give "AB-01"
        /// from BitConverter, and "AB01" after the dashes are removed; it stays null when the
        /// record has no hash.
        /// </summary>
        internal Content(DAL.Content dataObject) : base(dataObject)
        {
            mime = WebServer.MimeTypes.GetMime(dataObject.FileName).Type;
            if (dataObject.Hash != null)
            {
                hash = BitConverter.ToString(dataObject.Hash).Replace("-", "");
            }
        }
        /// <summary>
        /// Full check that includes hashing the file; only Unavailable and Available records can
        /// pass, and an Unavailable record that passes the hash check is promoted to Available and
        /// saved.
        /// </summary>
        public bool Verify(bool force = false)
        {
            if (!force && verified)
            {
                return true;
            }

            string path = ((Zone)Parent).Contents.GetFilePath(ID);
            FileInfo file = new(path);
            // Downloading, or any other state, means the file may be incomplete.
            if ((State != ContentState.Unavailable) && (State != ContentState.Available))
            {
                return verified = false;
            }

            if (!file.Exists)
            {
                return verified = false;
            }

            // A Size of -1 skips the length comparison, so only existence and the hash are
            // checked.
            if ((Size != -1L) && (Size != file.Length))
            {
                return verified = false;
            }

            // Without a stored hash, existence and length are enough for Available content, but
            // Unavailable content reports false and is not promoted.
            if (data.Hash == null)
            {
                return verified = State != ContentState.Unavailable;
            }

            // Hashes the whole file with shared read access, so other readers can keep the file
            // open meanwhile.
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                using (var content = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] hash = sha256.ComputeHash(content);
                    if (hash.Length != data.Hash.Length)
                    {
                        return verified = false;
                    }
                    else
                    {
                        for (int i = 0; i < hash.Length; i++)
                        {
                            if (hash[i] != data.Hash[i])
                            {
                                verified = false;
                                return false;
                            }
                        }
                    }
                }
            }

            // Content that passes the hash check while marked Unavailable is marked Available and
            // saved with a new timestamp.
            if (State == ContentState.Unavailable)
            {
                //Update content state to available
                data.State = (byte)ContentState.Available;
                data.ModifiedAt = DateTime.UtcNow;
                DAL.Contents.Modify(data);
            }
            return verified = true;
        }

        /// <summary>
        /// Tokens other than the system token are refused Write and Create here; every other
        /// action, and every action for the system token, goes to the base check.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            if (environment.Token is not AccessTokenSystem)
            {
                if (action.Equals("Write") || action.Equals("Create"))
                {
                    //Write and Create are reserved for the backend only
                    return false;
                }
            }

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Emits the Stream link first, using http when the parent zone is not secure and https
        /// otherwise, then passes through the base annotations.
        /// </summary>
        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            bool insecure = !((Zone)Parent).Secure;
            string scheme = insecure ? "http://" : "https://";
            yield return new RestStringAnnotation("Stream", $"{scheme}localhost/#api/agent/{ID}/stream");

            foreach (var annotation in base.GetAnnotations(request))
            {
                yield return annotation;
            }
        }
        bool IRestStreamProvider.IsInline(RestRequestContext request)
        {
            return false;
        }

        /// <summary>
        /// Uses the caller's current environment with no progress reporter and the production
        /// stage; the result can be null when the content cannot be fetched and verified.
        /// </summary>
        Stream IRestStreamProvider.GetStream(RestRequestContext request)
        {
            return OpenStream(new ExecuteContext(
                environment: (EnvironmentContext)EnvironmentContextToken.Current,
                variables: null,
                progress: null,
                force: false,
                stage: ExecuteContextStage.Production,
                supportedWebActions: null,
                @event: unchecked((TriggerEvent)(-1))));
        }

        /// <summary>
        /// Blocks until the content is fetched; returns null when the file still fails Verified,
        /// otherwise an open read stream that the caller must dispose.
        /// </summary>
        internal Stream OpenStream(ExecuteContext context)
        {
            if (EnsureFetched(context))
            {
                return File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            return null;
        }

        /// <summary>
        /// Cheap check without hashing or caching: Available state, file present and, when Size is
        /// not -1, an exact length match; EnsureFetched calls it both before and after a fetch.
        /// </summary>
        private bool Verified()
        {
            if (State != ContentState.Available)
            {
                return false;
            }

            var file = new FileInfo(FilePath);
            if (!file.Exists)
            {
                return false;
            }

            if ((Size != -1L) && (Size != file.Length))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires context.Progress to be non-null, because Total is set before any data is
        /// copied.
        /// </summary>
        internal void WriteContent(ExecuteContext context, Stream stream)
        {
            bool resume = false;
            // A resume is only attempted when the record is already Downloading and the partial
            // file is over 5 MiB and shorter than Size; for example a 20 MiB part of 100 MiB is
            // kept, while a 3 MiB part is deleted.
            if (data.State == (byte)ContentState.Downloading)
            {
                //Try resuming
                var file = new FileInfo(FilePath);
                if (file.Exists)
                {
                    if ((file.Length > (5 << 20)/* 5 MiB */) && (file.Length < Size))
                    {
                        resume = true;
                    }
                    else
                    {
                        file.Delete();
                    }
                }
            }
            else
            {
                // Downloading is saved before any byte is written, so if this call is interrupted,
                // the next call finds that state and may resume.
                data.State = (byte)ContentState.Downloading;
                DAL.Contents.Modify(data);
            }

            try
            {
                context.Progress.Total = Size;
                var buffer = new byte[BUFF_SIZE];
                int read = BUFF_SIZE;
                long fileOffset = 0;
                // OpenOrCreate does not truncate, which keeps the partial file; read access is
                // only needed on a resume, to feed the kept bytes into the hash.
                using (var output = File.Open(FilePath, System.IO.FileMode.OpenOrCreate, resume ? FileAccess.ReadWrite : FileAccess.Write, FileShare.None))
                {
                    using (var sha256 = System.Security.Cryptography.SHA256.Create())
                    {
                        int modified = 0;
                        if (resume)
                        {
                            //Resume operation, retry last mb
                            long goBack = output.Length - (1 << 20); //1Mib
                            while ((goBack > 0) && ((read = output.Read(buffer, 0, (int)Math.Min(goBack, BUFF_SIZE))) != 0))
                            {
                                fileOffset += read;
                                goBack -= read;
                                sha256.TransformBlock(buffer, 0, read, buffer, 0);
                                context.Progress.Increase(read);
                            }
                            output.SetLength(stream.Position = output.Position);
                        }

                        // fileOffset includes any resumed prefix, so the overflow check compares
                        // the total length with Size before the extra bytes reach the file.
                        while ((read = stream.Read(buffer, 0, BUFF_SIZE)) != 0)
                        {
                            if ((fileOffset += read) > Size)
                            {
                                throw new InvalidDataException("Content provided was more than content size specified");
                            }
                            sha256.TransformBlock(buffer, 0, read, buffer, 0);
                            output.Write(buffer, 0, read);
                            context.Progress.Increase(read);
                            // Flushes after each run of more than 10 MiB written, limiting how
                            // much buffered data a crash could lose.
                            if ((modified += read) > (10 << 20) /* 10 MBi */)
                            {
                                output.Flush();
                                modified = 0;
                            }
                        }

                        // A source that ends early fails here, before the hash is compared.
                        if (Size != fileOffset)
                        {
                            throw new InvalidDataException("Content provided was less than anticipated");
                        }

                        // The hash is only compared when a stored hash exists; without one, any
                        // data of exactly Size bytes is accepted.
                        sha256.TransformFinalBlock(buffer, 0, 0);
                        byte[] hash = sha256.Hash;
                        if (data.Hash != null && hash.Length != data.Hash.Length)
                        {
                            throw new InvalidDataException("Hash check failed");
                        }

                        for (int i = 0; data.Hash != null && i < hash.Length; i++)
                        {
                            if (hash[i] != data.Hash[i])
                            {
                                throw new InvalidDataException("Hash check failed");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Bad data resets the record to Unavailable with ModifiedAt set to
                // DateTime.MinValue and deletes the file. Because the state is no longer
                // Downloading, a retry starts from the beginning without resuming. A retry happens
                // only when the source can be rewound or is a ResumableReadOnlyStream.
                if (ex is InvalidDataException)
                {
                    //Invalid data recieved, fully abort
                    data.State = (byte)ContentState.Unavailable;
                    data.ModifiedAt = DateTime.MinValue;
                    DAL.Contents.Modify(data);
                    File.Delete(FilePath);
                    if (stream.CanSeek || stream is ResumableReadOnlyStream)
                    {
                        context.Progress.Set(0);
                        if (stream is ResumableReadOnlyStream resumableStream)
                        {
                            // The resumable stream is told about the failure before the retry
                            // reads from it again.
                            resumableStream.RaiseException(ex, true);
                        }
                        else
                        {
                            Galdezo.Logger.LogManager.Write(Logger.LogLevel.Warning, "SHA256 check failed, restarting download.", ex);
                            stream.Position = 0;
                        }
                        //Restart
                        WriteContent(context, stream);
                        return;
                    }
                }
                // Other failures leave the record in Downloading, so a later call may resume. Bad
                // data from a stream that cannot restart leaves it Unavailable with the file
                // deleted. Both are logged and rethrown.
                Galdezo.Logger.LogManager.Write(Logger.LogLevel.Error, "Failed to store content", ex);
                throw;
            }

            // Only a complete, size-checked and, when a stored hash exists, hash-checked copy
            // reaches this point, where Available is saved with the current time.
            data.State = (byte)ContentState.Available;
            data.ModifiedAt = DateTime.UtcNow;
            DAL.Contents.Modify(data);

            Logger.LogManager.Write(Logger.LogLevel.Trace, $"Content '{ID}' fetched succesful");

        }

        /// <summary>
        /// Returns true at once when Verified passes. Otherwise it starts a new ContentFetch or
        /// joins the one already running. With block false it returns false after starting or
        /// joining, and the caller must check again later.
        /// </summary>
        internal bool EnsureFetched(ExecuteContext context, bool block = true)
        {
            if (Verified())
            {
                //No need to refetch content
                return true;
            }

            TaskHandlers.ContentFetch task;

            bool activate = false;
            lock (tasklock)
            {
                // A failed task is replaced, so a new call retries instead of waiting on a dead
                // fetch.
                if ((fetchTask == null) || (fetchTask.State == TaskState.Failed))
                {
                    //No fetch is being handled, start it
                    task = fetchTask = new TaskHandlers.ContentFetch(context, this);
                    activate = true;
                }
                else
                {
                    //Use active content fetch
                    task = fetchTask;
                }
            }

            // Run is called outside the lock so that other callers can join the same task while it
            // runs.
            if (activate)
            {
                //Begin the fetch task
                task.Run(block);
            }

            if (!block)
            {
                return false;
            }

            // Callers that joined an existing task wait here; the caller that started it relies on
            // Run being called with block true.
            if (!activate)
            {
                //Wait for the active fetch task to complete
                task.WaitForCompletion();
            }

            // The slot is cleared only if it still holds this task, so a newer replacement task is
            // left in place.
            lock (tasklock)
            {
                if (ReferenceEquals(fetchTask, task))
                {
                    //Release active content fetch
                    fetchTask = null;
                }
            }

            // The result is checked again from disk and state, not taken from the task.
            return Verified();
        }

        /// <summary>
        /// Requires Delete authorization, otherwise RestAccessDeniedException; the record is
        /// removed by parent and ID.
        /// </summary>
        public override void Delete(EnvironmentContextToken context)
        {
            if (!Authorized(context, "Delete"))
            {
                throw new RestAccessDeniedException();
            }
            DAL.Contents.Remove(data.Parent, data.ID);
        }

        /// <summary>
        /// Picks .ico on Windows, .icns on macOS and .png on every other platform.
        /// </summary>
        public string AsIcon()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return AsIconIco();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return AsIconIcns();
            }
            else
            {
                return AsIconPng();
            }
        }

        /// <summary>
        /// The icon is cached next to the content file and rebuilt only when that file is missing
        /// or empty. The source is opened with the system token and resized to 256×256 when it has
        /// other dimensions.
        /// </summary>
        public string AsIconIco()
        {
            var path = ((Zone)Parent).Contents.GetFilePathWithSuffix(ID, ".ico");
            var file = new FileInfo(path);
            if (!file.Exists || file.Length == 0)
            {
                using (var stream = OpenStream(new ExecuteContext((EnvironmentContext)EnvironmentContextToken.System, null, null, false, ExecuteContextStage.Production, null, unchecked((TriggerEvent)(-1)))))
                {
                    var image = SixLabors.ImageSharp.Image.Load(stream);
                    if (image is null)
                    {
                        return null;
                    }
                    if ((image.Width != 256) || (image.Height != 256))
                    {
                        image = image.ResizeImage(256, 256);
                    }

                    using (var output = File.Create(path))
                    {
                        image.SaveAsIco(output);
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Same caching and 256×256 resizing as AsIconIco, but ImageSharp writes the PNG directly
        /// to the path.
        /// </summary>
        public string AsIconPng()
        {
            var path = ((Zone)Parent).Contents.GetFilePathWithSuffix(ID, ".png");
            var file = new FileInfo(path);
            if (!file.Exists || file.Length == 0)
            {
                using (var stream = OpenStream(new ExecuteContext((EnvironmentContext)EnvironmentContextToken.System, null, null, false, ExecuteContextStage.Production, null, unchecked((TriggerEvent)(-1)))))
                {
                    var image = SixLabors.ImageSharp.Image.Load(stream);
                    if (image is null)
                    {
                        return null;
                    }
                    if ((image.Width != 256) || (image.Height != 256))
                    {
                        image = image.ResizeImage(256, 256);
                    }

                    image.SaveAsPng(path);
                }
            }
            return path;
        }

        /// <summary>
        /// Same caching as the other icon methods, but the image is saved at its original size
        /// without resizing.
        /// </summary>
        public string AsIconIcns()
        {
            var path = ((Zone)Parent).Contents.GetFilePathWithSuffix(ID, ".icns");
            var file = new FileInfo(path);
            if (!file.Exists || file.Length == 0)
            {
                using (var stream = OpenStream(new ExecuteContext((EnvironmentContext)EnvironmentContextToken.System, null, null, false, ExecuteContextStage.Production, null, unchecked((TriggerEvent)(-1)))))
                {
                    var image = SixLabors.ImageSharp.Image.Load(stream);
                    if (image is null)
                    {
                        return null;
                    }

                    using (var output = File.Create(path))
                    {
                        image.SaveAsIcns(output);
                    }
                }
            }
            return path;
        }
    }
}
