using Galdezo.Json;

namespace Galdezo.Server.Connector;

/// <summary>
/// Represents a category
/// </summary>
[JsonObject]
public sealed class Category
{
    /// <summary>
    /// Gets the id of the category
    /// </summary>
    [JsonProperty]
    public string ID { get; private set; }
    
    /// <summary>
    /// Gets or sets the icon of the category
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
    public byte[] Icon { get; set; }
    
    /// <summary>
    /// Gets or sets the name of the category
    /// </summary>
    [JsonProperty]
    public string Name { get; set; }
    
    /// <summary>
    /// Gets or sets the color of the category
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
    public string Color { get; set; }
    
    /// <summary>
    /// Gets or sets the description of the category
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
    public string Description { get; set; }
    
    /// <summary>
    /// Do not use, for JSON only
    /// </summary>
    private Category()
        => ID = null;

    /// <summary>
    /// Creates a new instance of the Category class
    /// </summary>
    /// <param name="id">The id of the category</param>
    public Category(string id)
        => ID = id;
}
