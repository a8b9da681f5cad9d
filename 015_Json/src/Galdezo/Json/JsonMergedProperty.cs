/*
 * A leaf of a merged tree that holds one value and the name of the source that last set it.
 */
namespace Galdezo.Json;

public sealed class JsonMergedProperty : JsonMergedValue
{
    private object value;
    private string source;
    public object Value
    {
        get => value;
        internal set => this.value = value;
    }
    public string Source
    {
        get => source;
        internal set => source = value;
    }
    public JsonMergedProperty(object value, string source)
    {
        Value = value;
        Source = source;
    }
}
