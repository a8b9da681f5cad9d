/*
 * Plain data holders for catalog results: StorePackage describes one package entry and can carry a
 * list of PackageDependency records, each naming a dependency by name, publisher, processor
 * architecture and minimum version. Every property just reads or writes its backing field with no
 * checks. StoreCatalog fills a StorePackage while parsing the service reply, later sets its
 * DownloadUri, and reads its type, version, metadata and store flag when filtering.
 */
using System;
using System.Collections.Generic;
using Galdezo.WindowsApp;
using Galdezo.Server.Connector.MicrosoftStore;

/// <summary>
/// Represents a package dependency
/// </summary>
internal sealed class PackageDependency
{
    private string _name;
    private string _publisher;
    private ProcessorArchitecture _architecture;
    private Version _minVersion;

    internal string Name
    {
        get
        {
            return _name;
        }
        set
        {
            _name = value;
        }
    }
    internal string Publisher
    {
        get
        {
            return _publisher;
        }
        set
        {
            _publisher = value;
        }
    }
    internal ProcessorArchitecture Architecture
    {
        get
        {
            return _architecture;
        }
        set
        {
            _architecture = value;
        }
    }
    internal Version MinVersion
    {
        get
        {
            return _minVersion;
        }
        set
        {
            _minVersion = value;
        }
    }
}

/// <summary>
/// Represents a Microsoft Package
/// </summary>
internal sealed class StorePackage
{
    /// <summary>
    /// In the catalog this holds the file name from the update's File element, not the package
    /// identity.
    /// </summary>
    private string _title;
    /// <summary>
    /// Set by the constructor; the catalog passes the update id here, and UpdatePackages sends it
    /// back in the location request.
    /// </summary>
    private string _productId;
    /// <summary>
    /// Likewise receives the update's revision number from the catalog and is sent with ProductId
    /// in the location request.
    /// </summary>
    private string _skuId;
    /// <summary>
    /// The catalog stores the update's MaxDownloadSize here.
    /// </summary>
    private int _position;
    /// <summary>
    /// Holds the underscore-separated AppxName whose parts give Name, Version and Architecture; the
    /// constructor sets it to empty rather than null.
    /// </summary>
    private string _packageIdentity;
    private FE3PackageType _packageType;
    /// <summary>
    /// Taken from the IsApplicability attribute, false when that attribute is absent.
    /// </summary>
    private bool _isEligible;
    /// <summary>
    /// Null until UpdatePackages finds a file location for this package.
    /// </summary>
    private Uri _downloadUri;
    /// <summary>
    /// The catalog fills Summary with AppxMetadataHash and Details with the File element text.
    /// </summary>
    private string _summary;
    private string _details;
    /// <summary>
    /// Starts as an empty list so it can be appended to directly; the setter may still replace it
    /// with null.
    /// </summary>
    private List<PackageDependency> _dependencies = new List<PackageDependency>();
    private string _owner;
    /// <summary>
    /// Defaults to true; nothing in the catalog changes it.
    /// </summary>
    private bool _isVisible = true;
    private Version _version;
    private string _name;
    private StoreAppBuilder.Architecture _architecture;
    /// <summary>
    /// Set when fulfillment data names the windowsstore product family; RemoveDuplicates treats it
    /// as the store-content flag.
    /// </summary>
    private bool _skipDependencyCheck;
    /// <summary>
    /// The parsed fulfillment JSON, or null when the update has none; RemoveDuplicates reads its
    /// ApplicabilityRules entry.
    /// </summary>
    private Dictionary<string, object> _metadata;

    internal string Title
    {
        get
        {
            return _title;
        }
        set
        {
            _title = value;
        }
    }
    internal string ProductId
    {
        get
        {
            return _productId;
        }
        set
        {
            _productId = value;
        }
    }
    internal string SkuId
    {
        get
        {
            return _skuId;
        }
        set
        {
            _skuId = value;
        }
    }
    internal int Position
    {
        get
        {
            return _position;
        }
        set
        {
            _position = value;
        }
    }
    internal string PackageIdentity
    {
        get
        {
            return _packageIdentity;
        }
        set
        {
            _packageIdentity = value;
        }
    }
    internal FE3PackageType PackageType
    {
        get
        {
            return _packageType;
        }
        set
        {
            _packageType = value;
        }
    }
    internal bool IsEligible
    {
        get
        {
            return _isEligible;
        }
        set
        {
            _isEligible = value;
        }
    }
    internal Uri DownloadUri
    {
        get
        {
            return _downloadUri;
        }
        set
        {
            _downloadUri = value;
        }
    }
    internal string Summary
    {
        get
        {
            return _summary;
        }
        set
        {
            _summary = value;
        }
    }
    internal string Details
    {
        get
        {
            return _details;
        }
        set
        {
            _details = value;
        }
    }
    internal List<PackageDependency> Dependencies
    {
        get
        {
            return _dependencies;
        }
        set
        {
            _dependencies = value;
        }
    }
    internal string Owner
    {
        get
        {
            return _owner;
        }
        set
        {
            _owner = value;
        }
    }
    internal bool IsVisible
    {
        get
        {
            return _isVisible;
        }
        set
        {
            _isVisible = value;
        }
    }
    internal Version Version
    {
        get
        {
            return _version;
        }
        set
        {
            _version = value;
        }
    }
    internal string Name
    {
        get
        {
            return _name;
        }
        set
        {
            _name = value;
        }
    }
    internal StoreAppBuilder.Architecture Architecture
    {
        get
        {
            return _architecture;
        }
        set
        {
            _architecture = value;
        }
    }
    internal bool SkipDependencyCheck
    {
        get
        {
            return _skipDependencyCheck;
        }
        set
        {
            _skipDependencyCheck = value;
        }
    }
    internal Dictionary<string, object> Metadata
    {
        get
        {
            return _metadata;
        }
        set
        {
            _metadata = value;
        }
    }

    /// <summary>
    /// Only the two ids and PackageIdentity are set; other strings stay null and other values keep
    /// their field defaults.
    /// </summary>
    internal StorePackage(string productId, string skuId)
    {
        ProductId = productId;
        SkuId = skuId;
        PackageIdentity = string.Empty;
    }
}
