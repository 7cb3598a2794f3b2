namespace Slate.Windows.Core.Tests;

/// <summary>
/// A fresh local folder for one test, deleted afterwards.
/// </summary>
public sealed class TempRoot : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "slate-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(Path, true);
}
