/*
 * Turns a set of Store packages into deployment data. The constructor downloads one package per
 * architecture into temporary files and reads their manifests into dependencies. From those it
 * builds a map that marks each architecture as served by a matching build (true) or only by a
 * neutral or 32-bit fallback build (false). The Add methods then read that map and the package
 * list to attach filters, install, store and license action sets, and media to the caller's
 * version and package. Streams opened along the way are kept in a shared list, and Cleanup later
 * disposes them or removes the temporary files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Galdezo.Server.Connector;
using Galdezo.Server.Connector.MicrosoftStore;
using Galdezo.Server.Connector.MicrosoftStore.Api;
using Galdezo.Logger;
using Galdezo.Common;
using Galdezo.WindowsApp;

internal sealed class StoreAppBuilder
{
	/// <summary>
	/// Only these four are ever iterated when a neutral dependency is expanded, so Unknown and
	/// Neutral never become map keys that way.
	/// </summary>
	private static readonly Architecture[] AllArchitectures = new [] { Architecture.x86, Architecture.x64, Architecture.ARM, Architecture.ARM64 };
	/// <summary>
	/// True means some dependency targets that architecture directly; false means it is reachable
	/// only through a neutral build or an x86→x64 or ARM→ARM64 fallback.
	/// </summary>
	private readonly IReadOnlyDictionary<Architecture, bool> supportByArchitecture;
	private readonly IReadOnlyList<StorePackage> packages;
	private readonly AppDetailed app;
	public IReadOnlyDictionary<Architecture, bool> SupportByArchitecture { get { return supportByArchitecture; } }

	/// <summary>
	/// Streams handed to content objects stay open after the Add methods return; only Cleanup(true)
	/// disposes them.
	/// </summary>
	private readonly List<Stream> streams = new List<Stream>();

	/// <summary>
	/// Every download or manifest failure is logged with the package URI and rethrown, so
	/// construction either sees every needed package or fails.
	/// </summary>
	internal StoreAppBuilder(AppDetailed app, IReadOnlyList<StorePackage> packages)
	{
		this.packages = packages; this.app = app;
		var loaded = new HashSet<Architecture>();
		foreach (var package in packages)
		{
			// An architecture counts as loaded only after one of its packages yields a dependency,
			// so a later package of the same architecture is tried if an earlier one yields none.
			if (!loaded.Contains(package.Architecture))
			{
				try
				{
					package.Owner = Path.GetTempFileName();
					using (var download = StoreClient.SendRequest<Stream>(package.DownloadUri.ToString(), null, -1))
					{
						using (var file = File.Open(package.Owner, FileMode.Open, FileAccess.Write, FileShare.None))
						{
							download.CopyTo(file);
						}
					}
					using (var windowsApp = WindowsApp.Load(package.Owner))
					{
						// GetDependencies is lazy and may open entries of the bundle, so it must
						// be fully enumerated here, before windowsApp is disposed.
						foreach (var dependency in GetDependencies(windowsApp)) package.Dependencies.Add(dependency);
					}
					if (package.Dependencies.Count > 0) loaded.Add(package.Architecture);
				}
				catch (Exception ex)
				{
					LogManager.Write(LogLevel.Error, string.Format(StringDecoder.Decode("STORE_LOAD_PACKAGE_FAILED", 59900), package.DownloadUri), ex);
					throw;
				}
			}
		}
		// Example: an x86 dependency alone gives {x86: true, x64: false}; adding a later x64
		// dependency overwrites x64 with true, because the specific branch always assigns true.
		var support = new Dictionary<Architecture, bool>();
		foreach (var package in packages)
		{
			foreach (var dependency in package.Dependencies)
			{
				if (dependency.Architecture == ProcessorArchitecture.Neutral)
				{
					foreach (var architecture in AllArchitectures)
					{
						// A neutral dependency only fills gaps and never downgrades an
						// architecture that is already true.
						if (!support.ContainsKey(architecture)) support[architecture] = false;
					}
				}
				else
				{
					support[ToArchitecture(dependency.Architecture)] = true;
					if (dependency.Architecture == ProcessorArchitecture.x86 && !support.ContainsKey(Architecture.x64)) support[Architecture.x64] = false;
					else if (dependency.Architecture == ProcessorArchitecture.Arm && !support.ContainsKey(Architecture.ARM64)) support[Architecture.ARM64] = false;
				}
			}
		}
		supportByArchitecture = support;
	}

	/// <summary>
	/// Matching ignores case; text that names no member yields Unknown rather than throwing.
	/// </summary>
	internal static Architecture ParseArchitecture(string value)
	{
		Architecture result; if (!Enum.TryParse<Architecture>(value, true, out result)) { result = Architecture.Unknown; } return result;
	}

	/// <summary>
	/// Processor values without a case here map to Unknown.
	/// </summary>
	internal static Architecture ToArchitecture(ProcessorArchitecture architecture)
	{
		switch (architecture)
		{
			case ProcessorArchitecture.x64: return Architecture.x64;
			case ProcessorArchitecture.x86: return Architecture.x86;
			case ProcessorArchitecture.Arm: return Architecture.ARM;
			case ProcessorArchitecture.Arm64: return Architecture.ARM64;
			case ProcessorArchitecture.Neutral: return Architecture.Neutral;
		}
		return Architecture.Unknown;
	}

	/// <summary>
	/// A single package yields at most one dependency, taken from its first application. A bundle
	/// is searched by copying each application-type inner package to a temporary file, loading it
	/// and recursing. The finally block deletes that file even when the caller stops enumerating
	/// early.
	/// </summary>
	private static IEnumerable<PackageDependency> GetDependencies(WindowsApp source)
	{
		if (source is Galdezo.WindowsApp.Package package)
		{ if (package.Manifest.Applications.Count > 0) yield return new PackageDependency() { Name = package.Manifest.Applications[0].Id, Publisher = package.Identity.Name, Architecture = package.Manifest.Identity.ProcessorArchitecture, MinVersion = package.Manifest.Identity.Version }; }
		else if (source is Bundle bundle) { foreach (var bundlePackage in bundle.Manifest.Packages) { if (bundlePackage.Type == PackageType.Application) { var tempFile = Path.GetTempFileName(); try { using (var input = bundle.Open(bundlePackage.FileName)) { using (var output = File.Open(tempFile, FileMode.Open, FileAccess.Write, FileShare.None)) { input.CopyTo(output); } } using (var inner = WindowsApp.Load(tempFile)) { foreach (var dependency in GetDependencies(inner)) yield return dependency; } } finally { File.Delete(tempFile); } } } }
	}

	/// <summary>
	/// Each filter and the set itself get fresh GUID ids, and each filter compares the architecture
	/// name for equality; an empty input yields an empty set.
	/// </summary>
	internal FilterSet BuildFilterSet(IEnumerable<Architecture> architectures)
	{
		var filterSet = new FilterSet(Guid.NewGuid().ToString());
		foreach (var architecture in architectures) filterSet.Filters.Add(new Filter(Guid.NewGuid().ToString(), StringDecoder.Decode("TITLE_APPLICATION_PROCESSORARCHITECTURE", 59529)) { Operator = FilterOperator.Equal, Value = architecture.ToString() });
		return filterSet;
	}

	internal void AddArchitectureFilters(PackageVersion version)
	{
		var deviceFamilySet = new FilterSet(Guid.NewGuid().ToString());
		deviceFamilySet.Filters.Add(new Filter(Guid.NewGuid().ToString(), StringDecoder.Decode("TITLE_APPLICATION_DEVICEFAMILY", 61334)) { Operator = FilterOperator.Equal, Value = StringDecoder.Decode("VALUE_APPLICATION_DEVICEFAMILY_WINDOWS", 63520) });
		version.Filters.Sets.Add(deviceFamilySet);
		// Both true and false architectures are keys, so this set covers every architecture any
		// package can serve.
		version.Filters.Sets.Add(BuildFilterSet(SupportByArchitecture.Keys));
	}

	/// <summary>
	/// Packages are taken in list order, and the first one to cover an architecture claims it. The
	/// application id is the name of the package's first dependency. Example: with only an x86
	/// package, the targets are {x86, x64}. With both x86 and x64 packages, the x86 package gets
	/// {x86} and the x64 package gets {x64}, because x64 is then true.
	/// </summary>
	internal void AddPackageActions(PackageVersion version)
	{
		var handled = new HashSet<Architecture>();
		var byApplication = new Dictionary<string, HashSet<Architecture>>();
		foreach (var package in packages)
		{
			// Packages with no dependencies are the ones whose architecture was already loaded in
			// the constructor, so they never get actions.
			if (handled.Contains(package.Architecture) || package.Dependencies.Count == 0) continue;
			var applicationId = package.Dependencies[0].Name;
			var targets = new HashSet<Architecture>();
			foreach (var dependency in package.Dependencies)
			{
				if (dependency.Architecture == ProcessorArchitecture.Neutral)
				{
					foreach (var architecture in AllArchitectures)
					{
						// A neutral build only targets fallback architectures (value false); a
						// matching specific build takes precedence.
						if (!handled.Contains(architecture) && SupportByArchitecture.ContainsKey(architecture) && !SupportByArchitecture[architecture]) targets.Add(architecture);
					}
				}
				else
				{
					var architecture = ToArchitecture(dependency.Architecture);
					if (!handled.Contains(architecture) && SupportByArchitecture.ContainsKey(architecture) && SupportByArchitecture[architecture]) targets.Add(architecture);
					if (architecture == Architecture.x86 && !handled.Contains(Architecture.x64) && SupportByArchitecture.ContainsKey(Architecture.x64) && !SupportByArchitecture[Architecture.x64]) targets.Add(Architecture.x64);
					else if (architecture == Architecture.ARM && !handled.Contains(Architecture.ARM64) && SupportByArchitecture.ContainsKey(Architecture.ARM64) && !SupportByArchitecture[Architecture.ARM64]) targets.Add(Architecture.ARM64);
				}
			}
			// A package that claims nothing gets no install action, so its temporary file stays
			// visible to Cleanup.
			if (targets.Count == 0) continue;
			AddInstallAction(version, package, targets);
			handled.Add(package.Architecture);
			// Targets are grouped by application id so that one store action covers every
			// architecture of the same application.
			if (!byApplication.ContainsKey(applicationId)) byApplication[applicationId] = new HashSet<Architecture>();
			foreach (var target in targets) { handled.Add(target); byApplication[applicationId].Add(target); }
		}
		foreach (var entry in byApplication)
		{
			AddStoreAction(version, entry.Key, entry.Value);
		}
		// A single license action is added regardless of how many packages were handled.
		AddLicenseAction(version, app);
	}

	private void AddInstallAction(PackageVersion version, StorePackage package, HashSet<Architecture> architectures)
	{
		var actionSet = new ActionSet(StringDecoder.Decode("STORE_ACTIONSET_INSTALL_APPID", 58174)) { Frequency = ActionSetFrequency.Always, Enabled = true, Process = ActionSetProcess.Sequential, Type = ActionSetType.Install };
		var action = new Galdezo.Server.Connector.Action(StringDecoder.Decode("TITLE_PACKAGE_FILE", 62041), StringDecoder.Decode("STORE_ACTION_INSTALL_COMMENT", 59546) + app.Name + StringDecoder.Decode("STORE_COMMA_TEXT", 61550) + string.Join(StringDecoder.Decode("STORE_COMMA_TEXT", 58210), architectures), StringDecoder.Decode("STORE_ACTION_INSTALL_TYPE", 61357)) { Enabled = true, IgnoreError = false, Context = ActionContext.Device, Settings = new Dictionary<string, object>() { { StringDecoder.Decode("InterpretWindowsPackage.Path", 58669), package.PackageIdentity + StringDecoder.Decode("STORE_EXTENSION_APPPACKAGE", 59497) }, { StringDecoder.Decode("InterpretWindowsPackage.AddRegister", 57942), true }, { StringDecoder.Decode("InterpretWindowsPackage.FlushType", 63391), 1 } } };
		actionSet.Actions.Add(action);
		version.ActionSets.Add(actionSet);
		// Disposing this stream deletes the downloaded file, and a failed delete is only logged.
		// IsVisible is cleared so that Cleanup(false) leaves the file alone while the content
		// stream still reads it.
		var stream = new OverridableStream(new FileStream(package.Owner, FileMode.Open, FileAccess.Read), false) { OnDisposed = disposed => { try { File.Delete(package.Owner); } catch (Exception ex) { LogManager.Write(LogLevel.Warning, StringDecoder.Decode("STORE_DELETE_FILE_FAILED_PART1", 62499) + package.Owner + StringDecoder.Decode("STORE_DELETE_FILE_FAILED_PART2", 61100), ex); } } }; package.IsVisible = false;
		streams.Add(stream);
		// The content name uses the app type, while the file-name setting below uses the package
		// identity.
		var content = new StreamBackedContent(stream, app.Type + StringDecoder.Decode("STORE_EXTENSION_APPPACKAGE", 59497));
		action.Attributes.Add(new Galdezo.Server.Connector.Attribute(StringDecoder.Decode("InterpretWindowsPackage.Path", 58669)) { Entity = content, Settings = new Dictionary<string, object>() { { StringDecoder.Decode("FileName", 59559), package.PackageIdentity + StringDecoder.Decode("STORE_EXTENSION_APPPACKAGE", 59497) } } });
		// With And, the action needs both the family-name check and one of its architectures to
		// match.
		action.Filters.Operator = FilterSetOperator.And;
		var familySet = new FilterSet(Guid.NewGuid().ToString());
		var familyFilter = new Filter(Guid.NewGuid().ToString(), StringDecoder.Decode("TITLE_PACKAGE_APPX_FAMILYNAME", 58415)) { Operator = FilterOperator.Equal, Value = StringDecoder.Decode("VALUE_APPLICATION_OS_NORMAL", 61996), Settings = new Dictionary<string, object>() { { StringDecoder.Decode("PackageFamilyName", 62241), app.PackageFamilyName } } };
		familySet.Filters.Add(familyFilter);
		action.Filters.Sets.Add(familySet);
		action.Filters.Sets.Add(BuildFilterSet(architectures));
	}

	internal void AddStoreAction(PackageVersion version, string applicationId, ICollection<Architecture> architectures)
	{
		var actionSet = new ActionSet(StringDecoder.Decode("STORE_ACTIONSET_LICENSE_APPNAME", 58356)) { Frequency = ActionSetFrequency.Always, Enabled = true, Process = ActionSetProcess.Sequential, Type = ActionSetType.Install };
		// This action runs in user context with an empty user name, unlike the device-context
		// install and license actions.
		var action = new Galdezo.Server.Connector.Action(StringDecoder.Decode("STORE_ACTION_LICENSE_APPNAME", 59038), StringDecoder.Decode("STORE_ACTION_COMMENT_LICENSE_APPNAME", 63137) + app.Name, StringDecoder.Decode("STORE_APPLICATION_LICENSE_ALGORIGHM", 59268)) { Enabled = true, IgnoreError = false, Context = ActionContext.User, Settings = new Dictionary<string, object>() { { StringDecoder.Decode("InitiateSoftwareLicenses.Id", 58589), applicationId }, { StringDecoder.Decode("InitiateSoftwareLicenses.PackageFamilyName", 62213), app.PackageFamilyName }, { StringDecoder.Decode("InitiateSoftwareLicenses.UserName", 58294), string.Empty } } };
		action.Filters.Sets.Add(BuildFilterSet(architectures));
		actionSet.Actions.Add(action);
		version.ActionSets.Add(actionSet);
	}

	private void AddLicenseAction(PackageVersion version, AppDetailed details)
	{
		var actionSet = new ActionSet(StringDecoder.Decode("STORE_ACTIONSET_ADD_LICENSE_APPNAME", 60407)) { Frequency = ActionSetFrequency.Always, Enabled = true, Process = ActionSetProcess.Sequential, Type = ActionSetType.Distribute };
		// This action set carries no filters, so it applies to every architecture.
		var action = new Galdezo.Server.Connector.Action(StringDecoder.Decode("STORE_ACTIONSET_ADD_LICENSE_APPNAME", 60407), StringDecoder.Decode("STORE_ACTION_ADD_LICENSE_COMMENT", 61778) + details.Name, StringDecoder.Decode("STORE_APPLICATION_ADD_LICENSE_ALGORIGHM", 57650)) { Enabled = true, IgnoreError = false, Context = ActionContext.Device, Settings = new Dictionary<string, object>() { { StringDecoder.Decode("AddAppLicense.PackageFamilyName", 62245), details.PackageFamilyName }, { StringDecoder.Decode("AddAppLicense.Path", 57479), StringDecoder.Decode("STORE_INSTALLER_LICENSEFILE", 62764) } } };
		actionSet.Actions.Add(action);
		version.ActionSets.Add(actionSet);
	}

	internal void AddImages(Galdezo.Server.Connector.Package package, Galdezo.Server.Connector.MicrosoftStore.AppDetailed details)
	{
		foreach (var image in details.Images)
		{
			// A non-null type passes unless it is spotlight (case-insensitive); a null type passes
			// only with a non-empty URL, but then fails both checks below and is skipped.
			if (!(image.ImageType?.Equals(StringDecoder.Decode("STORE_APPLICATION_IMAGE_TYPE_SPOTLIGHT", 62471), StringComparison.OrdinalIgnoreCase) ?? string.IsNullOrEmpty(image.Url)))
			{
				PackageMediaType mediaType;
				// These comparisons are case-sensitive, unlike the spotlight test above.
				if (image.ImageType == StringDecoder.Decode("STORE_APPLICATION_IMAGE_TYPE_LOGO", 60467)) { mediaType = PackageMediaType.Unknown; }
				else if (image.ImageType == StringDecoder.Decode("STORE_APPLICATION_IMAGE_TYPE_TITLE", 58959))
				{
					// Only title images whose position info starts with the decoded prefix become
					// banners; the others are skipped.
					if (!image.ImagePositionInfo.StartsWith(StringDecoder.Decode("STORE_COMMON_TITLE", 59764))) { continue; }
					mediaType = PackageMediaType.Banner;
				}
				else continue;
				var stream = StoreClient.DownloadStream(image.Url);
				// A failed download is skipped silently, and that image adds no media.
				if (stream != null)
				{
					streams.Add(stream);
					package.Media.Add(new PackageMedia(Guid.NewGuid().ToString(), mediaType) { Name = mediaType.ToString(), Description = string.Empty, Content = new StreamBackedContent(stream, image.ImageType), Url = image.Url != null ? new Uri(image.Url) : null });
				}
			}
		}
	}

	/// <summary>
	/// With all set, every tracked stream is disposed, which also deletes install files through
	/// OnDisposed. Every package file that still exists is then removed. Without it, only files of
	/// packages still visible, i.e. never attached to an install action, are deleted. A package
	/// that was never downloaded has no Owner, and File.Exists returns false for null, so it is
	/// skipped.
	/// </summary>
	internal void Cleanup(bool all = false)
	{
		if (all) { foreach (var stream in streams) { stream?.Dispose(); } }
		foreach (var package in packages)
		{
			if (all || package.IsVisible) { if (File.Exists(package.Owner)) { try { File.Delete(package.Owner); } catch (Exception ex) { LogManager.Write(LogLevel.Warning, StringDecoder.Decode("STORE_DELETE_FILE_FAILED_PART1", 57879) + package.Owner + StringDecoder.Decode("STORE_DELETE_FILE_FAILED_PART2", 58978), ex); } } }
		}
	}

	/// <summary>
	/// The constructor only maps processor values to these; no external name appears in the shown
	/// code.
	/// </summary>
	internal enum Architecture
	{
		Unknown,
		x86,
		x64,
		ARM,
		ARM64,
		Neutral,
	}
}
