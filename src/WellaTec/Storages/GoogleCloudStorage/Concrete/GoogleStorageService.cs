/*
 * Wraps a Google Cloud Storage client to download, inspect, upload, delete and copy objects in
 * named buckets. A client can be injected. Otherwise one is created on first use from the
 * service-account options serialized to JSON, then reused by later calls on the same instance.
 * Uploads from form files and from byte arrays all go through one private method that sets the
 * content type. Download and lookup return null for a missing object, and delete skips it.
 */
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using WellaTec.Application.Options;
using PegasusLoggingService.Business.Abstract;
using FENRENOR.Infrastructure.Storages.GoogleCloudStorage.Abstract;
using System.Net;

namespace WellaTec.Storages.GoogleCloudStorage.Concrete;

public class GoogleStorageService : IGoogleStorageService
{
    private readonly GcpServiceAccountOptions _serviceAccount;
    /// <summary>
    /// Filled by GetStorageClient on first use and returned as is afterward.
    /// </summary>
    private StorageClient? _storageClient;
    private readonly ILogService<GoogleStorageService> _logService;

    public GoogleStorageService(
        IOptions<GcpServiceAccountOptions> serviceAccountOptions,
        ILogService<GoogleStorageService> logService,
        StorageClient storageClient = null)
    {
        _serviceAccount = serviceAccountOptions.Value;
        _logService = logService;
        _storageClient = storageClient;
    }

    public async Task<byte[]?> DownloadFile(string bucketName, string fileName)
    {
        StorageClient storageClient = await GetStorageClient();

        try
        {
            await using MemoryStream stream = new MemoryStream();
            await storageClient.DownloadObjectAsync(bucketName, fileName, stream);
            // The whole object is buffered in memory before the array is returned, so memory use
            // grows with object size.
            return stream.ToArray();
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            // Only a not-found response becomes a logged null; other errors propagate.
            _logService.LogError($"Unable to download the document {fileName}. Not found", ex);
            return null;
        }
    }

    public async Task<Google.Apis.Storage.v1.Data.Object?> GetFileInformation(string bucketName, string fileName)
    {
        StorageClient storageClient = await GetStorageClient();

        try
        {
            return await storageClient.GetObjectAsync(bucketName, fileName);
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            // Same not-found rule as DownloadFile, but without logging.
            return null;
        }
    }

    public async Task UploadFile(string bucketName, IFormFile file, string fileName)
    {
        await using MemoryStream stream = new MemoryStream();
        await file.CopyToAsync(stream);
        // CopyToAsync leaves the position at the end. The upload reads from the current position,
        // so without this rewind an empty object would be stored.
        stream.Position = 0;

        await UploadFile(bucketName, stream, fileName, file.ContentType);
    }

    public async Task UploadPdf(string bucketName, byte[] file, string fileName)
    {
        // A MemoryStream built over an array starts at position 0, so no rewind is needed.
        await using MemoryStream stream = new MemoryStream(file);
        await UploadFile(bucketName, stream, fileName, "application/pdf");
    }

    public async Task UploadXml(string bucketName, byte[] file, string fileName)
    {
        await using MemoryStream stream = new MemoryStream(file);
        await UploadFile(bucketName, stream, fileName, "application/xml");
    }

    public async Task DeleteFiles(string bucketName, params string[] fileNames)
    {
        StorageClient storageClient = await GetStorageClient();

        // Deletes run one at a time, and an empty array does nothing. A missing file is skipped,
        // but any other error ends the loop and the later names are left in place.
        foreach (string fileName in fileNames)
        {
            try
            {
                await storageClient.DeleteObjectAsync(bucketName, fileName);
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
            }
        }
    }

    public async Task CopyToOtherBucket(string sourceBucketName, string destinationBucketName, string fileName, bool removeFromSource = false)
    {
        StorageClient storageClient = await GetStorageClient();
        await storageClient.CopyObjectAsync(sourceBucketName, fileName, destinationBucketName, fileName);

        if (removeFromSource)
        {
            // Runs only after the copy has succeeded, so a failed copy leaves the source
            // untouched. A failed delete leaves the object in both buckets.
            await storageClient.DeleteObjectAsync(sourceBucketName, fileName);
        }
    }

    #region Private

    private async Task UploadFile(string bucketName, MemoryStream stream, string fileName, string contentType)
    {
        StorageClient storageClient = await GetStorageClient();

        await storageClient.UploadObjectAsync(
                    bucket: bucketName,
                    objectName: fileName,
                    contentType: contentType,
                    source: stream
                );
    }

    private async Task<StorageClient> GetStorageClient()
    {
        if (_storageClient is not null)
        {
            return _storageClient;
        }

        // The options object's JSON property names must match the fields of a service-account key
        // for FromJson to accept them.
        string accountDetails = JsonConvert.SerializeObject(_serviceAccount);
        GoogleCredential credential = GoogleCredential.FromJson(accountDetails);
        _storageClient = await StorageClient.CreateAsync(credential);

        return _storageClient;
    }

    #endregion
}
