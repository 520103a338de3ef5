/*
 * Creates, deletes and reads files on the local disk for a file entry, whose location and name are
 * joined into one path. Create and delete use that path as given, while read puts the caller's
 * root path in front of it. LocalOption holds a single path setting.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using PegasusLoggingService.Business.Abstract;
using FENRENOR.Infrastructure.Storages.Local.Abstract;

namespace FENRENOR.Infrastructure.Storages.Local.Concrete
{
    public class LocalFileStorageManager : IFileStorageManager
    {
        /// <inheritdoc/>
        public FileStream CreateAsync(IFileEntry fileEntry)
        {
            var path = Path.Combine(fileEntry.FileLocation, fileEntry.FileName);
            // Any existing file is removed first, so the returned stream starts empty; the caller
            // owns the stream and must dispose it.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return File.Create(path);
        }

        public async Task DeleteAsync(IFileEntry fileEntry, CancellationToken cancellationToken = default)
        {
            // The file work runs as a thread-pool task, and a missing file is simply skipped.
            await Task.Run(()=>
            {
                var path = Path.Combine(fileEntry.FileLocation, fileEntry.FileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }, cancellationToken);

           
        }

        /// <inheritdoc/>
        public Task<byte[]> ReadAsync(IFileEntry fileEntry, string rootPath, CancellationToken cancellationToken = default)
        {
            // The path is built from the root, FileLocation and FileName.
            var path = Path.Combine(rootPath, fileEntry.FileLocation, fileEntry.FileName);
            return File.ReadAllBytesAsync(path,cancellationToken);
        }
    }

    public class LocalOption
    {
        public string Path { get; set; }
    }
}
