// Stand-in for Google Cloud Storage, which these machines can't reach: a StorageClient that keeps each
// object's bytes and content type in memory, per bucket, overriding only what GoogleStorageService calls.
using System.Net;
using Google;
using Google.Apis.Download;
using Google.Apis.Upload;
using Google.Cloud.Storage.V1;
using Object = Google.Apis.Storage.v1.Data.Object;

namespace GoogleCloud;

public class InMemoryStorageClient : StorageClient
{
    /// <summary>
    /// Buckets exist implicitly here, so any bucket name accepts uploads, whereas Cloud Storage
    /// answers 404 for a bucket that does not exist.
    /// </summary>
    private readonly Dictionary<(string Bucket, string Name), (Object Info, byte[] Content)> _objects = new();

    private (Object Info, byte[] Content) Find(string bucket, string objectName)
    {
        lock (_objects)
        {
            return _objects.TryGetValue((bucket, objectName), out var stored)
                ? stored
                : throw new GoogleApiException("storage", $"No such object: {bucket}/{objectName}") { HttpStatusCode = HttpStatusCode.NotFound };
        }
    }

    private Object Store(string bucket, string objectName, string? contentType, byte[] content)
    {
        // Only these fields are set here; the real service also returns the generation, timestamps
        // and hashes.
        var info = new Object { Bucket = bucket, Name = objectName, ContentType = contentType, Size = (ulong)content.Length };
        lock (_objects) _objects[(bucket, objectName)] = (info, content);
        return info;
    }

    /// <summary>
    /// Upload options are ignored, so preconditions such as IfGenerationMatch never fail here.
    /// </summary>
    public override async Task<Object> UploadObjectAsync(string bucket, string objectName, string contentType, Stream source,
        UploadObjectOptions? options = null, CancellationToken cancellationToken = default, IProgress<IUploadProgress>? progress = null)
    {
        using var content = new MemoryStream();
        await source.CopyToAsync(content, cancellationToken);
        return Store(bucket, objectName, contentType, content.ToArray());
    }

    public override async Task<Object> DownloadObjectAsync(string bucket, string objectName, Stream destination,
        DownloadObjectOptions? options = null, CancellationToken cancellationToken = default, IProgress<IDownloadProgress>? progress = null)
    {
        var (info, content) = Find(bucket, objectName);
        await destination.WriteAsync(content, cancellationToken);
        return info;
    }

    public override Task<Object> GetObjectAsync(string bucket, string objectName, GetObjectOptions? options = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(Find(bucket, objectName).Info);

    public override Task DeleteObjectAsync(string bucket, string objectName, DeleteObjectOptions? options = null, CancellationToken cancellationToken = default)
    {
        Find(bucket, objectName);
        lock (_objects) _objects.Remove((bucket, objectName));
        return Task.CompletedTask;
    }

    public override Task<Object> CopyObjectAsync(string sourceBucket, string sourceObjectName, string destinationBucket, string destinationObjectName,
        CopyObjectOptions? options = null, CancellationToken cancellationToken = default)
    {
        var (info, content) = Find(sourceBucket, sourceObjectName);
        return Task.FromResult(Store(destinationBucket, destinationObjectName, info.ContentType, content));
    }
}
