using System.Collections.Generic;
using System.Linq;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.Connector;

/// <summary>
/// Represents a set of <see cref="Option"/>
/// </summary>
[RestResource]
[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
public sealed class OptionSet
{
    /// <summary>
    /// Gets the version of the option set
    /// </summary>
    [RestProperty]
    public int Version { get; private set; }
    
    /// <summary>
    /// Gets the options of the set
    /// </summary>
    [RestProperty]
    public List<Option> Options { get; private set; } = new List<Option>();
    
    /// <summary>
    /// Do not use, for JSON only
    /// </summary>
    internal OptionSet()
        => Options.Clear();
    
    /// <summary>
    /// Creates a new instance of the OptionSet class
    /// </summary>
    /// <param name="version">The version</param>
    public OptionSet(int version)
        => Version = version;

    /// <summary>
    /// Creates a new instance of the OptionSet class
    /// </summary>
    /// <param name="options">The options</param>
    public OptionSet(IEnumerable<Option> options) : this(0, options)
    { }

    /// <summary>
    /// Creates a new instance of the OptionSet class
    /// </summary>
    /// <param name="version">The version</param>
    /// <param name="options">The options</param>
    public OptionSet(int version, IEnumerable<Option> options)
    {
        // The constructor that takes only options passes 0 here, so a set built that way starts at
        // version 0.
        Version = version;
        // ToList copies the sequence into a new list, so later changes to the caller's collection
        // do not show in Options; a null sequence throws ArgumentNullException.
        Options = options.ToList();
    }
}
