namespace VelteDorFoundry.Tests;

/// <summary>
/// A fresh folder under the system temporary path, removed with everything in it on disposal.
/// </summary>
internal sealed class TemporaryFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("veltedor-tests-").FullName;

    public string Combine(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
