namespace Eltador.FileSystem;

/// <summary>
/// The file operations FileSystemObjectStorage needs, so the storage can run over something other
/// than the local disk.
/// </summary>
public interface IFileSystemProvider
{
    void CreateDirectory(String path);

    Boolean Exists(String path);

    Stream OpenRead(String path);

    /// <summary>
    /// Creates the file, or truncates it when it is already there.
    /// </summary>
    Stream OpenWrite(String path);

    /// <summary>
    /// Does nothing when the file is not there.
    /// </summary>
    void Delete(String path);

    void Move(String sourcePath, String destinationPath);
}
