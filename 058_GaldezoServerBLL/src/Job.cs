/// <summary>
/// Immutable pair of a file name and a user name, both set once by the constructor and exposed
/// read-only.
/// </summary>
internal class Job
{
    private readonly string files;
    private readonly string username;

    internal string FileName
    {
        get { return this.files; }
    }

    internal string UserName
    {
        get { return this.username; }
    }

    internal Job(string fileName, string userName)
    {
        this.files = fileName;
        this.username = userName;
    }
}
