namespace FENRENOR.Infrastructure.Storages.Local.Abstract;

/// <summary>
/// A file named FileName in the folder FileLocation.
/// </summary>
public interface IFileEntry
{
    string FileLocation { get; }
    string FileName { get; }
}
