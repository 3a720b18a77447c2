using System.Security.Cryptography;

namespace App.Startup;

internal sealed partial record ContainerFileStamp
{
    /// <summary>
    /// Stamps a file by its full path, length and SHA-256.
    /// </summary>
    internal static ContainerFileStamp From(string path, CancellationToken cancellationToken = default)
    {
        string fullPath = System.IO.Path.GetFullPath(path);
        using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
        }
        return new ContainerFileStamp(fullPath, stream.Length, Convert.ToHexString(hash.GetHashAndReset()));
    }
}
