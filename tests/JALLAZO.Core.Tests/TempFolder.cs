namespace JALLAZO.Core.Tests;

/// <summary>
/// A folder of one test's own under the system temp folder, removed with everything in it.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("jallazo-").FullName;

    public string Write(string name, int daysOld)
    {
        var path = Path.Combine(Root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "data");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
