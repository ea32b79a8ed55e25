/*
 * Maps each IFileSystemProvider operation directly onto a System.IO call. Reads and writes open
 * FileStreams with 4096-byte buffers and async I/O.
 */
namespace Eltador.FileSystem;

/// <summary>
/// Works on the local disk through System.IO.
/// </summary>
public sealed class NativeFileSystemProvider : IFileSystemProvider
{
    public void CreateDirectory(String path) => Directory.CreateDirectory(path);

    public Boolean Exists(String path) => File.Exists(path);

    public Stream OpenRead(String path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);

    /// <summary>
    /// FileMode.Create truncates an existing file. FileShare.None keeps other opens out while the
    /// write stream is open.
    /// </summary>
    public Stream OpenWrite(String path) => new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);

    public void Delete(String path) => File.Delete(path);

    public void Move(String sourcePath, String destinationPath) => File.Move(sourcePath, destinationPath);
}
