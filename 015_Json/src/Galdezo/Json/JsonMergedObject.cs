using System.Diagnostics.CodeAnalysis;

using System.Collections;
using System.Collections.Generic;

namespace Galdezo.Json;

public sealed class JsonMergedObject : JsonMergedValue, IReadOnlyDictionary<string, JsonMergedValue>
{
    private readonly Dictionary<string, JsonMergedValue> layers;
    public JsonMergedValue this[string key] => layers[key];
    
    public IEnumerable<string> Keys => layers.Keys;
    
    public IEnumerable<JsonMergedValue> Values => layers.Values;
    public int Count => layers.Count;
    internal JsonMergedObject(int capacity) 
        => layers = new Dictionary<string, JsonMergedValue>(capacity);
    
    public bool ContainsKey(string key)
        => layers.ContainsKey(key);

    public IEnumerator<KeyValuePair<string, JsonMergedValue>> GetEnumerator() 
        => layers.GetEnumerator();

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out JsonMergedValue value)
        => layers.TryGetValue(key, out value);
    
    IEnumerator IEnumerable.GetEnumerator()
        => ((System.Collections.IEnumerable)layers).GetEnumerator();
    public void MergeWith(string source, Dictionary<string, object> sourceObj)
    {
        foreach (var kvp in sourceObj)
        {
            if (kvp.Value is Dictionary<string, object> nested)
            {
                // A missing key or a leaf is replaced by a new child object, dropping that leaf.
                // An existing child is reused, so keys from earlier sources survive.
                if (!layers.TryGetValue(kvp.Key, out var existing) 
                    || existing is not JsonMergedObject existingObj)
                {
                    layers[kvp.Key] = existingObj = new JsonMergedObject(nested.Count);
                }
                existingObj.MergeWith(source, nested);
                continue;
            }
            // Lists, nulls and scalars replace whatever was there, even a whole child object.
            layers[kvp.Key] = new JsonMergedProperty(kvp.Value, source);
        }
    }
    public Dictionary<string, object> ToDocument()
    {
        var doc = new Dictionary<string, object>(layers.Count);
        // Entries of any other JsonMergedValue type are skipped.
        foreach (var kvp in layers)
            if (kvp.Value is JsonMergedObject obj)
                doc[kvp.Key] = obj.ToDocument();
            else if (kvp.Value is JsonMergedProperty prop)
                doc[kvp.Key] = prop.Value;
        return doc;
    }
}
