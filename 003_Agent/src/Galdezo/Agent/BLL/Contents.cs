/*
 * Keeps a zone's content entries in a dictionary loaded from the data layer, and manages their
 * cache folders on disk. Init fills the dictionary and creates the Files and Cache folders; until
 * it runs with a non-empty zone ID, _path stays null and lookups that would create entries return
 * null. Get and Download read the dictionary without locking and fall back to GetCacheOrCreate,
 * which adds entries under contents_lock by swapping in a copied dictionary. CleanDatabase and
 * CleanCache remove unreferenced or unfinished content, and the two upload actions push files to
 * the zone's server pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galdezo.Agent.DAL;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Tmb;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;

using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL;

public sealed class Contents : EntitySet<Guid, Content>
{
    /// <summary>
    /// Cache root of the zone, which stays null until Init runs with a non-empty zone ID;
    /// GetFilePath and GetFilePathWithSuffix assume it is set.
    /// </summary>
    private string? _path;

    private readonly object contents_lock = new object();

	/// <summary>
	/// The zone these contents belong to.
	/// </summary>
	private readonly Zone zone;

    /// <summary>
    /// Contents referencing executables, registry or files are downloaded from content servers
    /// and made available for processes with execute on task runs.
    /// </summary>
    private volatile Dictionary<Guid, Content> sets = new();

	/// <inheritdoc/>
	public override Entity? Parent => zone;

	/// <summary>
	/// Creates the contents collection of a zone.
	/// </summary>
	internal Contents(Zone zone)
	{
	    this.zone = zone;

		this.Init();
	}

	private void Init()
	{
		// An empty zone ID leaves _path null, so GetCacheOrCreate returns null until
		// EnsureInitialized runs Init again.
		if (zone.ID.Equals(Guid.Empty))
		    return;

		var contents = new Dictionary<Guid, Content>();

        foreach (DAL.Content content in DAL.Contents.List(zone.ID, CacheBehavior.Default, CacheAccess.Read))
		{
			// If the data layer lists one ID twice, the indexer keeps the last row, where Add
			// would throw.
			contents[content.ID] = new Content(content);
		}

		// The dictionary is filled completely before it is published, so readers never see a
		// partly loaded set.
		sets = contents;

        // The layout is CachePath/<zone ID>/Files for finished .lqt files and CachePath/<zone
        // ID>/Cache for suffixed working files, the same patterns that CleanCache scans.
        this._path = Path.Combine(Config.Configuration.CachePath, zone.ID.ToString());

        Directory.CreateDirectory(Path.Combine(_path, "Files"));
        new DirectoryInfo(Path.Combine(_path, "Files")).Secure(FileSystemPermissions.ReadWrite, FileSystemPermissions.None);

        Directory.CreateDirectory(Path.Combine(_path, "Cache"));
        new DirectoryInfo(Path.Combine(_path, "Cache")).Secure(FileSystemPermissions.ReadWrite, FileSystemPermissions.None);
    }

    internal void DeleteAll(EnvironmentContextToken context)
    {
        lock (contents_lock)
        {
            // ToList copies the values so entries can be removed while the loop runs; enumerating
            // the dictionary directly would throw on modification.
            foreach (var content in sets.Values.ToList())
            {
                content.Delete(context);
                sets.Remove(content.ID);
            }
        }
    }

	public int CleanDatabase(EnvironmentContextToken context, TimeSpan excludeOlderThan, TimeSpan excludeStaleAfter)
	{
        var referenced = new HashSet<Guid>();
        var stale = DateTime.UtcNow - excludeStaleAfter;

        // Referenced IDs are gathered with a production-stage context built for the zone itself;
        // the caller's context is used only for the deletes.
        foreach (var item in zone.GatherContent(new ExecuteContext(EnvironmentContextToken.Get(zone), null, null, false, ExecuteContextStage.Production, null, TriggerEvent.None), true, excludeOlderThan))
        {
            referenced.Add(item.ID);
        }

        int deleted = 0;

        lock (contents_lock)
        {
            // An entry is deleted only when nothing references it and it was last modified at or
            // before the cutoff. With excludeStaleAfter set to 7 days, an unreferenced entry
            // modified 10 days ago is deleted, while one modified 3 days ago is kept.
            foreach (var content in sets.Values.ToList())
            {
                // not referenced anywhere and untouched long enough to be deleteable
                if (referenced.Contains(content.ID) || content.Modified > stale)
                    continue;

                deleted += 1;

                // delete and remove from sets
                content.Delete(context);
                sets.Remove(content.ID);
            }
        }

        return deleted;
    }

	public static int CleanCache(EnvironmentContextToken context)
	{
        int cleaned = 0;

        // Only folders named as a GUID are processed; a zone ID that no longer resolves leaves
        // zone null, and then every file in that folder counts as unused.
        foreach (var zoneDiretory in Directory.EnumerateDirectories(Configuration.CachePath))
        {
            if (Guid.TryParse(Path.GetFileName(zoneDiretory), out var zoneId))
            {
                var zone = Zones.FindById(context, zoneId, CacheBehavior.Default, CacheAccess.Default);

                foreach (var contentFile in Directory.EnumerateFiles(Path.Combine(zoneDiretory, "Cache"), "*.part"))
                {
                    if (Guid.TryParse(Path.GetFileNameWithoutExtension(contentFile), out var contentId))
                    {
                        // Lookup by ID never creates an entry, and it throws
                        // RestAccessDeniedException when the context lacks read access, which ends
                        // the whole scan.
                        var content = zone?.Contents.Get(context, contentId);

                        // A partial .part file is removed when its content is unknown, marked
                        // Unavailable or still in Download state.
                        if (content == null || content.State == ContentState.Unavailable || content.State == ContentState.Download)
                        {
                            // The count rises before the delete is tried and delete errors are
                            // swallowed, so the result counts candidates rather than files
                            // actually removed.
                            cleaned += 1;

                            try
                            {
                                File.Delete(contentFile);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                foreach (var contentFile in Directory.EnumerateFiles(Path.Combine(zoneDiretory, "Files"), "*.lqt"))
                {
                    if (Guid.TryParse(Path.GetFileNameWithoutExtension(contentFile), out var contentId))
                    {
                        var content = zone?.Contents.Get(context, contentId);

                        // Finished .lqt files follow the same rule as the .part files above.
                        if (content == null || content.State == ContentState.Unavailable || content.State == ContentState.Download)
                        {
                            cleaned += 1;

                            try
                            {
                                File.Delete(contentFile);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // not used anymore
                if (zone == null)
                {
                    try
                    {
                        // The folder of a zone that could not be found is removed recursively; if
                        // that fails, the folder stays for the next run.
                        Directory.Delete(zoneDiretory, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        return cleaned;
    }

    internal void EnsureInitialized()
    {
        lock (contents_lock)
        {
            // Init runs under the lock here so that concurrent callers initialize only once; the
            // constructor's call runs without the lock.
            if (this._path == null)
            {
                this.Init();
            }
        }
    }

    internal string GetFilePath(Guid id)
    {
        // For example, this returns <_path>/Files/<id>.lqt, which matches the pattern CleanCache
        // scans.
        return Path.Combine(_path!, "Files", $"{id}.lqt");
    }

	internal string GetFilePathWithSuffix(Guid id, String suffix)
    {
		// With the suffix ".part" this gives <_path>/Cache/<id>.part, the only suffix CleanCache
		// removes.
		var path = Path.Combine(_path!, "Cache", $"{id}{suffix}");
		return path;
    }

    /// <summary>
    /// Gets content from local cache or creates new cache entries.
    /// </summary>
    private Content? GetCacheOrCreate(EnvironmentContextToken context, DAL.ContentRef contents)
	{
		// Returning null here makes the Get overloads return null and the Download overloads do
		// nothing before initialization.
		if (_path == null)
		{
			return null;
		}

		// This check applies to the collection and runs before the lock, whether the entry turns
		// out to exist or gets created.
		if (!IsAuthorized(context, "read"))
		{
			throw new RestAccessDeniedException();
		}

		Content? content;

		lock(contents_lock)
		{
            // Checked again under the lock, because the caller's lock-free lookup may have raced
            // with another thread adding the same ID.
            if (sets.TryGetValue(contents.ID, out content))
            {
                return content;
            }

            // A new entry starts in Download state with the reference's size, hash and file name,
            // and it is persisted before being published.
            var contentEntity = new DAL.Content(contents.ID) { Parent = zone.ID, State = (byte)ContentState.Download, Size = contents.Size, Hash = contents.Hash!, FileName = contents.FileName };
            DAL.Contents.Add(contentEntity);

            content = new Content(contentEntity);
            // Copy-on-write: a new dictionary is built and then swapped into the volatile field,
            // so readers holding the old dictionary are not disturbed by this add.
            var tmpSets = new Dictionary<Guid, Content>(this.sets);
            tmpSets[contentEntity.ID] = content;
            this.sets = tmpSets;
        }

		return content;
	}

	/*
	 * should only be used if the remote contentref just has the partial properties
	 * In this case a direct get is tried and the contents are created if not exists.
	 * The Contents collection of the zone will contain these contents after the sync.
	 */
	public void Download(EnvironmentContextToken context, DAL.ContentRef contentRef)
	{
		if (contentRef is null) return;
		Content? content;
		if (!sets.TryGetValue(contentRef.ID, out content))
		{
			content = GetCacheOrCreate(context, contentRef);
		}
		// Fetching runs outside any lock, and a null result from GetCacheOrCreate skips it.
		content?.EnsureFetched(new(context), false);
    }

    public void Download(EnvironmentContextToken context, ContentRef contentRef)
    {
        if (contentRef is null) return;
        Content? content;
        if (!sets.TryGetValue(contentRef.ID, out content))
        {
            // The shared reference is mapped field by field onto a DAL.ContentRef, with its Type
            // cast to int.
            content = GetCacheOrCreate(context, new DAL.ContentRef { ID = contentRef.ID, Type = (int)contentRef.Type, FileName = contentRef.FileName, Hash = contentRef.Hash, Name = contentRef.Name, Size = contentRef.Size });
        }
        content?.EnsureFetched(new(context), false);
    }

    public void Download(EnvironmentContextToken context, IEnumerable<ContentRef> contentRefs)
    {
        foreach (var contentref in contentRefs)
        {
            // Downloads run one after another, so an exception from one stops the remaining
            // references.
            Download(context, contentref);
        }
    }

    public Content? Get(EnvironmentContextToken context, ContentRef contentRef)
	{
		if (contentRef == null) return null;
		Content? content;
		if (!sets.TryGetValue(contentRef.ID, out content))
		{
			content = GetCacheOrCreate(context, new DAL.ContentRef { ID = contentRef.ID, Type = (int)contentRef.Type, FileName = contentRef.FileName, Hash = contentRef.Hash, Name = contentRef.Name, Size = contentRef.Size });
        }
        else if (!content.Authorized(context, "read"))
        {
            // An existing entry is checked for read access on itself; a newly created one was
            // already checked on the collection inside GetCacheOrCreate.
            throw new RestAccessDeniedException();
        }
        return content;
    }

    public Content? Get(EnvironmentContextToken context, DAL.ContentRef contentRef)
    {
        if (contentRef == null) return null;
        Content? content;
        if (!sets.TryGetValue(contentRef.ID, out content))
        {
            content = GetCacheOrCreate(context, contentRef);
        }
        else if (!content.Authorized(context, "read"))
        {
            throw new RestAccessDeniedException();
        }
        return content;
    }

    public override Content? Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
	{
		// Lookup by ID never creates an entry, and the behavior and access arguments are not used.
		if (!sets.TryGetValue(id, out var content))
		{
			return null;
		}
		else if (!content.Authorized(context, "read"))
		{
			throw new RestAccessDeniedException();
		}
		return content;
    }

    public override IEnumerable<Content> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
    {
        // The checks run lazily: view access is tested per entry as the caller enumerates, and
        // entries without it are skipped without an error.
        foreach (var set in sets.Values)
        {
            // no view allowed
            if (!set.Authorized(context, "view"))
                continue;

            yield return set;
        }
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Content UploadIcon(RestRequestContext request, String path, int? size = 128)
    {
        EnvironmentContextToken environmentContext = (request.Session as EnvironmentContextToken)!;

        IUserHost? userHost = environmentContext.UserHost;

        if (userHost == null)
            throw new RestBadRequestException("Cannot execute command in this context");

        // Variables are expanded for icon extraction, but the upload name comes from the
        // unexpanded path, so C:\tools\app.exe uploads as app.png.
        string tmpPath = environmentContext.Variables.Parse(path);

        byte[]? data = userHost.ExtractIcon(environmentContext.Process, tmpPath, size);

        if (data == null)
            throw new RestBadRequestException("Cannot extract icon specified at path");

        using (MemoryStream ms = new MemoryStream(data))
        {
            var tmpId = Path.GetFileNameWithoutExtension(path) + ".png";

            var contentId = environmentContext.Zone.ServerPool.UploadContent(tmpId, ms, size);

            // The returned Content wraps a new data object that is not added to sets or to
            // DAL.Contents here.
            var content = new DAL.Content(contentId) { Parent = zone.ID, FileName = tmpId };

            return new Content(content);
        }
    }

    [RestOperation(Type = RestOperationKind.Action)]
    public Task UploadPath(RestRequestContext request, String path)
	{
		EnvironmentContextToken context = (request.Session as EnvironmentContextToken)!;

        // The task is started and returned at once, so the upload of path carries on after this
        // action returns.
        TaskHandlers.UploadContent task = new(new ExecuteContext(context), path);

        context.Zone.Tasks.Start(task);

        return task;
    }
}
