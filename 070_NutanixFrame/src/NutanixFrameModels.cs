using System;
using Galdezo.Json;

// The Frame API's records that ContentClient reads, beside its Category (fleet): only the members it uses.

/// <summary>A site of a fleet.</summary>
internal class Link
{
    [JsonProperty(Name = "active")]
    public Boolean Active { get; set; }
    [JsonProperty(Name = "id")]
    public String Id { get; set; }
    [JsonProperty(Name = "kind")]
    public String Kind { get; set; }
    [JsonProperty(Name = "name")]
    public string Name { get; set; }
}

/// <summary>A published desktop (application) of a fleet.</summary>
internal class Series
{
    [JsonProperty(Name = "id")]
    public String Id { get; set; }
    [JsonProperty(Name = "name")]
    public string Name { get; set; }
    [JsonProperty(Name = "icon_url")]
    public string IconUrl { get; set; }
    [JsonProperty(Name = "is_deleted")]
    public Boolean IsDeleted { get; set; }
    [JsonProperty(Name = "is_published")]
    public Boolean IsPublished { get; set; }
}

/// <summary>A catalog of a fleet.</summary>
internal class Tag
{
    [JsonProperty(Name = "id")]
    public String Id { get; set; }
    [JsonProperty(Name = "kind")]
    public String Kind { get; set; }
}

/// <summary>A region of the account.</summary>
internal class Region
{
    [JsonProperty(Name = "active")]
    public Boolean Active { get; set; }
    [JsonProperty(Name = "url_slug")]
    public string UrlSlug { get; set; }
}

/// <summary>A group (tenant) of the account.</summary>
internal class Group
{
    [JsonProperty(Name = "url_slug")]
    public string UrlSlug { get; set; }
}

/// <summary>An image found by the images lookup.</summary>
internal class Provider2
{
    [JsonProperty(Name = "provider_type")]
    public string ProviderType { get; set; }
    [JsonProperty(Name = "name")]
    public string Name { get; set; }
}
