/*
 * Gives each test its own temporary folder and builds a small tree to pack inside it. It also
 * builds create requests and snapshots a tree for comparison, and Dispose removes the folder.
 */
namespace LockBox.Tests;

/// <summary>
/// A temp folder for one test, with a small source tree to pack.
/// </summary>
public sealed class TestFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("lockbox-test-").FullName;

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string MakeSource(string name = "source")
    {
        string source = Path(name);
        Directory.CreateDirectory(System.IO.Path.Combine(source, "docs", "empty"));
        File.WriteAllText(System.IO.Path.Combine(source, "readme.txt"), "hello container");
        // Writes 70,000 bytes, more than 64 KiB, with byte i set to i times 7 cut to one byte, so
        // index 37 holds 3.
        File.WriteAllBytes(System.IO.Path.Combine(source, "docs", "data.bin"), Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray());
        return source;
    }

    /// <summary>
    /// Layers get 1-based indexes in the order given, and every request uses the same master
    /// password.
    /// </summary>
    public static CreateContainerRequest Request(string source, string output, params (string Algorithm, string Key)[] layers) => new()
    {
        SourceFolderPath = source,
        OutputContainerPath = output,
        MasterPassword = "master pass",
        Layers = layers.Select((layer, index) => new EncryptionLayerRequest { Index = index + 1, AlgorithmId = layer.Algorithm, Key = layer.Key }).ToList()
    };

    /// <summary>
    /// Every file under the folder, by relative path, with its bytes; folders as empty entries.
    /// </summary>
    public static SortedDictionary<string, string> Tree(string folder) => new(
        Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories).ToDictionary(
            path => System.IO.Path.GetRelativePath(folder, path).Replace('\\', '/'),
            path => File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : "/"),
        StringComparer.Ordinal);

    /// <summary>
    /// An IOException, such as one from a file that is still open, is swallowed so that cleanup
    /// does not fail the test; the folder is then left behind.
    /// </summary>
    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
