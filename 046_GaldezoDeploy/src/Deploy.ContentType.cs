namespace Galdezo.Deploy
{
    /// <summary>
    /// Whether a content is the file of the action itself (keyed by the action's id) or one of its attached contents.
    /// </summary>
    public enum ContentType
    {
        Content,
        Action
    }
}
