/*
 * Stores uploaded files as content entries for one zone and reads, resolves and audits them. An
 * upload passes from IRestEntitySet.Create or the public Add overloads into the private Add. That
 * method checks permissions and optionally resizes the image to PNG. It writes the bytes to a temp
 * file while hashing them with SHA-256, registers the entry through DAL.Contents, and then commits
 * or discards the temp file. Every read wraps the DAL row through the static cache, which all
 * zones share. Verify compares database rows with the files in storage and reports counts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Galdezo.Common;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Logger;
using Galdezo.Server.DAL;
using Galdezo.Json.Rpc;
using Galdezo.Rest;
using Database = Galdezo.Server.BLL.Database;
using Galdezo.Tmb;
using Galdezo.WebServer;


namespace Galdezo.Server.BLL {
	public class Contents:EntitySet<Guid,Content>, IRestEntitySet, IRestReadOnlyEntityCollection {
		private readonly Guid zone;
		
		/// <summary>
		/// Shared by every zone's instance; Resolve, Add, Get, GetById and List all turn DAL rows
		/// into Content entities through it.
		/// </summary>
		private readonly static EntityCache<Guid, Galdezo.Server.DAL.Content, Content> cache = new EntityCache<Guid, Galdezo.Server.DAL.Content, Content>(28800, 256);
		
		/// <summary>
		/// Returns one instance per zone id, created the first time that id is asked for.
		/// </summary>
		internal static Contents Instance(Guid zone) {
			return Singleton<Guid, Contents>.Instance(zone, _=> new Contents(_));
		}
		
		/// <summary>
		/// The system zone id maps to the system entity itself; any other id is looked up as a Zone
		/// with the elevated context.
		/// </summary>
		protected override IEntity Parent {
			get {
				var guid = Database.System.ID;
				return guid.Equals(zone)?(IEntity)Database.System:Entities.Get<Zone>(EnvironmentContext.Current?.Elevated,zone,CacheBehavior.Default,CacheAccess.Read);
			}
		}
		
		public static Boolean Available {
			get {
				return Database.Storage.Available;
			}
		}
		
		Contents(Guid zone) {
			this.zone = zone;
		}
		
		public Content Add(Stream stream, String filename, HashAlgorithm aditionalHashAlgorithm = null) {
			return Add(EnvironmentContext.System, stream, null, filename, null, null, aditionalHashAlgorithm);
		}
		
		public Content Add(Stream stream, String filename, Int32 width, Int32 height, HashAlgorithm aditionalHashAlgorithm = null) {
			return Add(EnvironmentContext.System, stream, null, filename, width, height, aditionalHashAlgorithm);
		}

		/// <summary>
		/// A multipart body supplies its own filename and content type; otherwise the Filename and
		/// Content-Type headers are used. A parsable size query sets width and height together and
		/// takes precedence over separate width and height values.
		/// </summary>
		IRestEntity IRestEntitySet.Create(RestRequestContext context, Stream read) {
			var contentDecoder = read as MultipartDecoder;
			var filename = contentDecoder?.Filename??context.Headers["Filename"];
			var contentType = (read as MultipartDecoder)?.ContentType??context.Headers["Content-Type"];
			Int32? width = null, height = null;
			if(context.Query["size"] != null && Int32.TryParse(context.Query["size"], out var both)) {
				width = height = both;
			} else {
				if(context.Query["width"] != null && Int32.TryParse(context.Query["width"], out var thewidth)) {
					width = thewidth;
				}
		
				if(context.Query["height"] != null && Int32.TryParse(context.Query["height"], out var theheight)) {
					height = theheight;
				}
			}



			return Add(context.Session as EnvironmentContext, read, contentType, filename, width, height);
		}
		
		internal static Stream Download(Guid id) {
			return Galdezo.Server.BLL.Database.Storage.ReadFile(id);
		}

		/// <summary>
		/// Scales so the source covers the whole target, then centres it, so the overflow is
		/// cropped. Example: 400x200 into 100x100 gives ratios 0.25 and 0.5, takes 0.5, draws
		/// 200x100 at X = -50, and cuts 50 pixels off each side. TileFlipXY stops the edge pixels
		/// from blending with transparent pixels outside the source.
		/// </summary>
		public static Image ResizeImage(Image srcImage, int dstWidth, int dstHeight) {
			var ratio = Math.Max((Double)dstWidth / srcImage.Width, (Double)dstHeight / srcImage.Height);
			var sourceRectangle = new Rectangle(0, 0, srcImage.Width, srcImage.Height);
			var destRectangle = new Rectangle(0, 0, (int)Math.Round(srcImage.Width * ratio), (int)Math.Round(srcImage.Height * ratio));
			destRectangle.X = (dstWidth - destRectangle.Width) / 2;
			destRectangle.Y = (dstHeight - destRectangle.Height) / 2;
			var bitmap = new Bitmap(dstWidth, dstHeight);
			using(var graphics = Graphics.FromImage(bitmap)) {
				graphics.CompositingMode = CompositingMode.SourceCopy;
				graphics.CompositingQuality = CompositingQuality.HighQuality;
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphics.SmoothingMode = SmoothingMode.HighQuality;
				graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
				using(var wrapMode = new ImageAttributes()) {
					wrapMode.SetWrapMode(WrapMode.TileFlipXY);
					graphics.DrawImage(srcImage, destRectangle, sourceRectangle.X, sourceRectangle.Y, sourceRectangle.Width, sourceRectangle.Height, GraphicsUnit.Pixel, wrapMode);
				}
			}
			return bitmap;
		}
		
		/// <summary>
		/// A missing dimension falls back to the source's own size rather than keeping the aspect
		/// ratio. Example: width 100 on a 400x200 image gives a 100x200 target, ratio max(0.25, 1)
		/// = 1, so the picture is cropped, not shrunk. Encoding into a MemoryStream first means
		/// output receives only a complete PNG.
		/// </summary>
		public static void ResizeImage(Stream input, Stream output, int? width, int? height) {
			using(var ms = new MemoryStream()) {
				using(var img = Image.FromStream(input)) {
					ResizeImage(img, width ?? img.Width, height ?? img.Height).Save(ms, ImageFormat.Png);
				}
				ms.Position = 0;
				ms.CopyTo(output);
			}
			
		}

		/// <summary>
		/// The comparison ignores case; the argument must not be null, and Add checks filename
		/// before calling.
		/// </summary>
		internal static Boolean IsImage(String extension) {
			switch(extension.ToLower()) {
			case ".jpg":
			case ".jpeg":
			case ".jpe":
			case ".jif":
			case ".jfif":
			case ".jfi":
			case ".png":
			case ".gif":
			case ".bmp":
			case ".ico":
			case ".tiff":
			case ".tif":
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Checks the leading bytes against a fixed set of signatures and reads up to four bytes.
		/// Add calls it only when a full eight-byte header was read.
		/// </summary>
		internal static bool IsImage(byte[] bytes) {			
			switch(bytes[0]) {
				case 0x89:
					if(bytes[1] == 0x50
					   && bytes[2] ==0x4e
					   && bytes[3] == 0x47)
						return true;
					break;
				case 0xff:
					if(bytes[1] == 0xd8
					   && bytes[2] == 0xff)
						return true;
					break;
				case 0x47:
					if(bytes[1] == 0x49
					   && bytes[2] == 0x46)
						return true;
					break;
				case 0x42:
					if(bytes[1] == 0x4d)
						return true;
					break;
				case 0x00:
					if(bytes[1] == 0x00
					   && bytes[2] == 0x01
					   && bytes[3] == 0x00)
						return true;
					break;
				case 0x52:
					if(bytes[1] == 0x49
					   && bytes[2] == 0x46
					   && bytes[3] == 0x46)
						return true;
					break;
				case 0x49:
					if(bytes[1] == 0x49
					   && bytes[2] == 0x2a
					   && bytes[3] == 0x00)
						return true;
					break;
				case 0x4d:
					if(bytes[1] == 0x4d
					   && bytes[2] == 0x00
					   && bytes[3] == 0x2a)
						return true;
					break;
			}
			return false;
		}

		/// <summary>
		/// Looks up an entry by zone, hash and size, and treats an entry whose file is missing from
		/// storage as not found. Any exception also yields null, so callers cannot tell a failure
		/// from a miss.
		/// </summary>
		internal Content Resolve(byte[] hash, long size) {
			try {
				var content = DAL.Contents.Resolve(this.zone, hash, size, CacheBehavior.Default);
				if(content != null && !Database.Storage.FileExists(content.ID)) {
					content = null;
				}
				return content != null?cache.Get(content):null;
			} catch(Exception) {
				return null;
			}
		}

		/// <summary>
		/// The stream is disposed here, so callers must not use it afterwards. The Authorized
		/// result is used by position: without its second flag the call is denied, and its first
		/// flag lets a non-system caller store data that fails the image checks.
		/// </summary>
		Content Add(EnvironmentContext context, Stream stream, String contentType, String filename, Int32? width = null, Int32? height = null, HashAlgorithm aditionalHashAlgorithm = null) {
			using(stream) {
				var aut = context.Authorized(context.Zone, typeof(Content), EffectiveDepth.Top,new[] {"Create","Write"});
				if(!aut[1]) {
					throw new RestAccessDeniedException();
				}

				// When no filename is given, a name is built from the MIME type's extension so
				// that the image checks have an extension to test.
				if(String.IsNullOrEmpty(filename) && contentType != null) {
					var extensionMime = MimeTypes.GetExtensionByMime(contentType);
					if(extensionMime != null) {
						filename = "file" + extensionMime;
					}
				}

				// Only the part after the last directory separator is kept, so the stored name
				// never carries a path.
				int p = filename?.LastIndexOfAny(new char[] {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar})??-1;
				if(p >= 0) {
					filename = filename.Substring(p + 1);
				}
				
				var entry = new Galdezo.Server.DAL.Content {
					Filename = filename??"file.unknown"
				};


				var storage = Database.Storage;

				try {
					// Data flows through auxiliary, then the SHA-256 CryptoStream, then the
					// MonitorStream, into the temp file. The optional extra hash therefore sees
					// the same bytes, and the size counted is the size actually written.
					using(var temp = storage.CreateTempFile(entry.ID)) {
						using(var monitored = new MonitorStream(temp)) {
							Byte[] hash;
							using(var sha = SHA256.Create()) {
								using(var crypto = new CryptoStream(monitored, sha, CryptoStreamMode.Write))
								using(var auxiliary = (aditionalHashAlgorithm != null?new CryptoStream(crypto, aditionalHashAlgorithm, CryptoStreamMode.Write):(Stream)crypto)) {
									// For a resize, the hash and size describe the PNG output, not
									// the uploaded bytes.
									if(width != null || height != null) {
										try {
											ResizeImage(stream, auxiliary, width, height);
											entry.Filename = Path.GetFileNameWithoutExtension(filename ?? "file") + ".png";
										} catch(Exception) {
											throw new RestBadRequestException("invalid image");
										}

									} else {
										// Reads up to eight bytes, looping because Read may return
										// fewer than asked; start ends at 8, or lower if the
										// stream is shorter.
										var bytes = new Byte[8];
										int read;

										int start = 0;
										do {
											start += read = stream.Read(bytes, start, bytes.Length - start);
										} while(read != 0 && start < bytes.Length);

										// System tokens skip the check. Anyone else needs a full
										// eight-byte header, a filename, an image extension and a
										// matching signature, unless the first authorization flag
										// allows other data.
										if(!(context.Token is AccessTokenSystem) && (start != bytes.Length || filename == null || !IsImage(Path.GetExtension(filename)) || !IsImage(bytes))) {
											if(!aut[0]) {
												throw new RestBadRequestException("invalid image");
											}
										}
										

										// The header bytes were already taken from the stream, so
										// they are written first to keep the stored file complete.
										auxiliary.Write(bytes, 0, start);
										stream.CopyTo(auxiliary);

									}
								}
								// Read only after both CryptoStreams are disposed, because
								// disposing them flushes the final block into the hash.
								hash = sha.Hash;
							}
							entry.Size = monitored.BytesWritten;
							entry.Hash = hash;
						}
					}
				} catch {
						
					// Cleanup errors are swallowed so that the original exception is the one
					// rethrown.
					try {
						storage.RemoveTempFile(entry.ID);
					} catch { }
					throw;
				}
				
				var id = entry.ID; //for fault tolerance after adding	
				// The returned entry can carry a different ID from the temp file's; id keeps the
				// temp file's name for the commit and cleanup below.
				entry = DAL.Contents.Add(this.zone, entry, Database.ServerID, out var created);
					
				// When a commit is needed, a matching ID commits the temp file in place, and
				// otherwise the temp file is committed under the returned entry's ID. If the entry
				// was new and its file already exists, the temp file is just removed.
				if(!created || !storage.FileExists(entry.ID)) {
					try {
						if(entry.ID.Equals(id)) {
							if(!storage.CommitTempFile(entry.ID, contentType)) {
								throw new Exception("File cannot be commited");
							}
						} else {
							if(!storage.CommitTempFileAs(id, entry.ID, contentType)) {
								throw new Exception("File cannot be commited as another file");
							}
						}
					} catch {
						
						try {
							storage.RemoveTempFile(id);
						} catch { }
						throw;
					}
					
				} else {
					storage.RemoveTempFile(id);
				}
				
				//force to have synch states
				if(!created) {
					ContentStates.Commit(Database.ServerID, entry.ID);
				}
				
				return cache.Get(entry);
			}
		}

		public static void Clean() {
			DAL.Contents.Clean();
		}

		/// <summary>
		/// Returns null when the action does not exist; the lookup uses the elevated context, not
		/// the caller's.
		/// </summary>
		[RestOperation(Type = RestOperationKind.Function, Format = RestOutputFormat.Raw)]
		public ActionContent GetAction(RestRequestContext request, Guid id) {			
			return (Entities.Get<Action>(EnvironmentContext.Current.Elevated, id, CacheBehavior.Default, CacheAccess.Read)?.ToContent(request));
		}

		/// <summary>
		/// Looks the entry up by ID alone, ignoring any zone, and checks the "Id" permission. A row
		/// that exists but is not permitted throws rather than returning null.
		/// </summary>
		public static Content GetById(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read) {
			var content = DAL.Contents.Get(id, behavior);
			if(content == null) {
				return null;
			}

			var result = cache.Get(content);
			if(!result.Authorized(context, "Id")) {
				throw new RestAccessDeniedException();
			}
			return result;
		}

		/// <summary>
		/// Default is resolved to Bypass inside a bypassing cache scope and to Fresh otherwise, so
		/// an entry is never served stale by default. Explicit behaviors pass through unchanged.
		/// </summary>
		public override Content Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read) {
			switch(behavior) {
			case CacheBehavior.Default:
				{
					var scope = CacheScope.Current;

					if(scope != null && scope.Behavior == CacheBehavior.Bypass) {
						behavior = CacheBehavior.Bypass;
					} else {
						behavior = CacheBehavior.Fresh;
					}
					break;
				}
			}

			var content = DAL.Contents.Get(id, behavior);
			if(content == null) {
				return null;
			}

			var result = cache.Get(content);
			if(!result.Authorized(context, "Filename")) {
				throw new RestAccessDeniedException();
			}
			return result;


		}


		/// <summary>
		/// Being an iterator, it throws NotSupportedException for non-system tokens only when
		/// enumeration starts, not when List is called.
		/// </summary>
		public override IEnumerable<Content> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default) {
			if(!(context.Token is AccessTokenSystem)) {
				throw new NotSupportedException();
			}

			foreach(var content in Authorized(context, "Name", cache.List(DAL.Contents.ListByParent(this.zone)))) {
				yield return content;
			}
		}


		/// <summary>
		/// Progress runs 10–70 over database rows, 70–80 over temp files and 80–95 over stored
		/// files. For example, the 5th of 10 rows reports 10 + 30 = 40. Result slots count missing
		/// (4), unreadable (5), damaged (6), mismatched (7), stale temp (0) and orphan (1) files.
		/// Repairs happen only when the matching flag is set.
		/// </summary>
		internal static int[] Verify(VerifyContentFlags action, Action<int> progress) {
			var storage = Database.Storage;

			int[] result = new int[8];
			
			var hash = SHA256.Create();
			
			var found = new HashSet<Guid>();
			var now = DateTime.UtcNow;

			progress(10);
			
			var contents = DAL.Contents.ListByServer(Database.ServerID).ToList();
			foreach(var content in contents) {
				// Every database ID is recorded before the read, even if the read fails, so these
				// files are never counted as orphans later.
				found.Add(content.ID);
				
				progress(10+(int)((found.Count/(float)contents.Count)*60));
				
				byte[] dHash;
				long dSize;
				try {
					using(var stream = storage.ReadFile(content.ID)) {
						dSize = stream.Length;
						// The one SHA256 instance is reused; ComputeHash starts afresh for each
						// file.
						dHash = hash.ComputeHash(stream);
					}
				} catch(FileNotFoundException) {
					
					result[4]++;
					LogManager.Write(LogLevel.Error, "Content {0} found on database but not on storage", content.ID);
					if(action.HasFlag(VerifyContentFlags.DownloadMissing)) {
						ContentStates.Redownload(Database.ServerID, content.ID);
					}
					continue;
				} catch(Exception e) {
					result[5]++;
					LogManager.Write(LogLevel.Error, "Content {0} is not readable ({1})", content.ID, e.ToString());
					continue;
				}

				// Because && binds tighter than ||, this branch takes a null stored hash, or a
				// hash mismatch with equal sizes. Every other mismatch falls through to the next
				// check.
				if(content.Hash == null || !dHash.SequenceEqual(content.Hash) && dSize == content.Size) {
					result[6]++;
					LogManager.Write(LogLevel.Error, "Content {0} has damages", content.ID);
					if(action.HasFlag(VerifyContentFlags.UpdateHash)) {
						DAL.Contents.Modify(content.ID, dHash);
					}
					continue;
				}
				if(content.Size != dSize || (content.Hash != null && !dHash.SequenceEqual(content.Hash))) {
					result[7]++;
					LogManager.Write(LogLevel.Error, "Content {0} has wrong size or hash and will be resynced", content.ID);
					if(action.HasFlag(VerifyContentFlags.RemoveCorrupt)) {
						if(storage.FileExists(content.ID)) {
							storage.RemoveFile(content.ID);
						}
						ContentStates.Redownload(Database.ServerID, content.ID);
					}
					continue;
				}


			}
			contents.Clear();
			
			progress(70);
			
			var tempFiles = storage.ListTempFiles().ToList();
			for(var i = 0;i < tempFiles.Count;i++) {
				progress(70+(int)((i/(float)tempFiles.Count)*10));
				
				var info = tempFiles[i];
				// Temp files last written more than four hours before the run started count as
				// stale.
				if((now-info.LastWriteTime).TotalHours > 4) {
					result[0]++;
					LogManager.Write(LogLevel.Error, "Uploaded TemporaryFile {0} is too old and will be deleted", info.Id);
					if(action.HasFlag(VerifyContentFlags.RemoveUnknown)) {
						storage.RemoveTempFile(info.Id);
					}
				}
			}
			tempFiles.Clear();
			
			progress(80);
			
			var files = storage.ListFiles().ToList();
			for(var i = 0;i < files.Count;i++) {
				progress(80+(int)((i/(float)files.Count)*15));
				
				var info = files[i];
				// The same four-hour age is required, so recently written files are not flagged
				// while their database entry may still be pending.
				if((now-info.LastWriteTime).TotalHours > 4 && !found.Contains(info.Id)) {
					result[1]++;
					LogManager.Write(LogLevel.Error, "Uploaded File {0} has no entry on database", info.Id);
					if(action.HasFlag(VerifyContentFlags.RemoveUnknown)) {
						storage.RemoveFile(info.Id);
					}
				}

			}
			progress(95);

			return result;
		}

	}
}
