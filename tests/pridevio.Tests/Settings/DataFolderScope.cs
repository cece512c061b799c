using Xunit;

namespace pridevio.Tests.Settings;

/// <summary>Tests that point the program's data folder (LocalApplicationData) elsewhere, or time themselves, run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataFolderCollection
{
    public const string Name = "data folder";
}

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temp folder for one test, so
/// %LOCALAPPDATA%\PRIDEVIO is empty; restores the old value and removes the folder afterwards.
/// </summary>
internal sealed class DataFolderScope : IDisposable
{
    private readonly string? _old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public DataFolderScope()
    {
        Root = Directory.CreateTempSubdirectory("set-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public string Root { get; }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _old);
        try { Directory.Delete(Root, true); } catch { }
    }
}
