/*
 * Base type shared by merged objects and leaves.
 */
namespace Galdezo.Json;

public abstract class JsonMergedValue
{
    protected JsonMergedValue() { }
}
