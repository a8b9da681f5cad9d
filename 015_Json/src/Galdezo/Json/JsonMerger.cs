/*
 * Starts a merged tree from a first source. Later sources are layered on by calling MergeWith on
 * the result.
 */
using System.Diagnostics.CodeAnalysis;

using System.Collections.Generic;

namespace Galdezo.Json;

public static class JsonMerger
{
    public static JsonMergedObject Create(string source, Dictionary<string, object> sourceObj)
    {
        var merged = new JsonMergedObject(sourceObj.Count);
        merged.MergeWith(source, sourceObj);
        return merged;
    }
}
