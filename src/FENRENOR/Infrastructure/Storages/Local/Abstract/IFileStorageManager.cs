namespace FENRENOR.Infrastructure.Storages.Local.Abstract;

public interface IFileStorageManager
{
    /// <summary>
    /// Creates the entry's file, replacing any file already there, and returns the stream to write
    /// it; the caller disposes the stream.
    /// </summary>
    FileStream CreateAsync(IFileEntry fileEntry);

    /// <summary>
    /// Deletes the entry's file; a missing file is ignored.
    /// </summary>
    Task DeleteAsync(IFileEntry fileEntry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the bytes of the entry's file under the root path.
    /// </summary>
    Task<byte[]> ReadAsync(IFileEntry fileEntry, string rootPath, CancellationToken cancellationToken = default);
}
