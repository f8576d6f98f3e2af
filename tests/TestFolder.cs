namespace FreeAppLock.Tests;

/// <summary>
/// A temporary folder of one test, removed with everything in it on disposal.
/// </summary>
internal sealed class TestFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("freeapplock-test-").FullName;

    public string Combine(params string[] parts) => Path.Combine([Root, .. parts]);

    /// <summary>
    /// A copy of /bin/sleep under a Windows program name: a real executable that runs for as
    /// many seconds as its argument says.
    /// </summary>
    public string CopyTarget(string name = "Target.exe")
    {
        var target = Combine(name);
        File.Copy("/bin/sleep", target);
        return target;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
