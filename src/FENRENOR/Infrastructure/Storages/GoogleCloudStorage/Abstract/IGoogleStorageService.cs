/*
 * File operations on Google Cloud Storage buckets: downloading bytes, reading object metadata,
 * uploading a form file or PDF or XML bytes, and deleting several files at once. It also copies a
 * file to another bucket, optionally removing it from the source, which amounts to a move.
 */
using Microsoft.AspNetCore.Http;

namespace FENRENOR.Infrastructure.Storages.GoogleCloudStorage.Abstract;

public interface IGoogleStorageService
{
    Task<byte[]?> DownloadFile(string bucketName, string fileName);
    Task<Google.Apis.Storage.v1.Data.Object?> GetFileInformation(string bucketName, string fileName);
    Task UploadFile(string bucketName, IFormFile file, string fileName);
    Task UploadPdf(string bucketName, byte[] file, string fileName);
    Task UploadXml(string bucketName, byte[] file, string fileName);
    Task DeleteFiles(string bucketName, params string[] fileNames);
    Task CopyToOtherBucket(string sourceBucketName, string destinationBucketName, string fileName, bool removeFromSource = false);
}
