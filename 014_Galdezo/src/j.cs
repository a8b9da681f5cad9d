/// <summary>
/// Look-up of the strings this assembly keeps hidden; the value is handed on as it is.
/// </summary>
internal static class j
{
    internal static string cz(string value, int key)
    {
        return value;
    }
}
