/*
 * Implements the framework's file storage interface over one Google Cloud Storage bucket. Callers
 * pass slash-separated paths. BuildObjectName joins each path to the configured prefix before
 * every API call, and TrimConfiguredPrefix strips that prefix again from listed names, so listings
 * return paths relative to the prefix. The storage client is created from default credentials on
 * first use, shared by all operations, and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Cloud.Storage.V1;

namespace Allevik.Framework.FileStorages.GoogleCloudStorage
{
    public class GoogleCloudStorageProvider : IAllevikFileStorage, IDisposable
    {
        private readonly GoogleCloudStorageConnectionString _connectionString;
        private StorageClient _storageClient;

        private string BucketName => _connectionString.BucketName;

        public GoogleCloudStorageProvider(GoogleCloudStorageConnectionString connectionString)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            // Checked once here so later calls can rely on a non-blank bucket; Prefix may be
            // empty.
            if (string.IsNullOrWhiteSpace(_connectionString.ProjectId))
            {
                throw new ArgumentException("Google Cloud Storage ProjectId is required.", nameof(connectionString));
            }

            if (string.IsNullOrWhiteSpace(_connectionString.BucketName))
            {
                throw new ArgumentException("Google Cloud Storage BucketName is required.", nameof(connectionString));
            }
        }

        /// <summary>
        /// Created on first access and reused afterwards. Dispose releases it only if it was ever
        /// created.
        /// </summary>
        public StorageClient StorageClient => _storageClient ?? (_storageClient = StorageClient.Create());

        public char PathSplitChar => '/';

        public async Task PutAsync(Stream stream, string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Rewinds seekable streams so the whole content is uploaded even if the caller has
            // already read or written it. Non-seekable streams upload from their current position.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            await StorageClient.UploadObjectAsync(BucketName, BuildObjectName(path), null, stream, null, cancellationToken);
        }

        public async Task<Stream> ReadAsync(string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The whole object is buffered in memory, then rewound so the caller reads from the
            // start.
            var result = new MemoryStream();
            await StorageClient.DownloadObjectAsync(BucketName, BuildObjectName(path), result, null, cancellationToken);
            if (result.CanSeek)
            {
                result.Position = 0;
            }

            return result;
        }

        public async Task DeleteAsync(string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // A missing object counts as already deleted; other API errors propagate.
                await StorageClient.DeleteObjectAsync(BucketName, BuildObjectName(path), null, cancellationToken);
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
            {
            }
        }

        public async Task<bool> IsExistAsync(string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // Fetches only metadata. A 404 means the object is absent; any other error
                // propagates.
                await StorageClient.GetObjectAsync(BucketName, BuildObjectName(path), null, cancellationToken);
                return true;
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public async Task RenameAsync(string originPath, string newPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Rename is a copy followed by a delete, so if the delete throws, the object exists
            // under both names.
            await StorageClient.CopyObjectAsync(BucketName, BuildObjectName(originPath), BucketName, BuildObjectName(newPath), null, cancellationToken);
            await DeleteAsync(originPath, cancellationToken);
        }

        public Task<List<string>> GetFilesAsync(string directoryPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Listing has no delimiter, so it is recursive. With prefix "images", "a" becomes
            // "images/a/", and "images/a/b/c.png" is returned as "a/b/c.png". Names ending in "/"
            // are excluded. The query runs synchronously and the token is unused.
            var prefix = BuildDirectoryPrefix(directoryPath);
            return Task.FromResult(StorageClient.ListObjects(BucketName, prefix)
                .Where(item => !item.Name.EndsWith("/", StringComparison.Ordinal))
                .Select(item => TrimConfiguredPrefix(item.Name))
                .ToList());
        }

        public Task<List<string>> GetDirectoriesAsync(string directoryPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            var prefix = BuildDirectoryPrefix(directoryPath);
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in StorageClient.ListObjects(BucketName, prefix))
            {
                var name = item.Name;
                // Guards the Substring below against names that do not start with the listing
                // prefix.
                if (!name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // Example: listing prefix "images/a/" and name "images/a/b/c.png" give relative
                // "b/c.png" and slash index 1. This adds "images/a/b/", returned as "a/b/".
                // Objects directly under the prefix have no slash and are skipped. The HashSet
                // removes duplicates.
                var relative = name.Substring(prefix.Length);
                var slashIndex = relative.IndexOf(PathSplitChar);
                if (slashIndex < 0)
                {
                    continue;
                }

                result.Add(TrimConfiguredPrefix(prefix + relative.Substring(0, slashIndex + 1)));
            }

            return Task.FromResult(result.ToList());
        }

        public (DateTime LastModified, long Size, string ETag) GetObjectStat(string path, CancellationToken cancellationToken = default)
        {
            // Synchronous metadata call that ignores the token. A missing Updated gives
            // DateTime.MinValue, and a missing Size gives 0.
            var item = StorageClient.GetObject(BucketName, BuildObjectName(path));
            return (
                item.Updated?.ToUniversalTime() ?? DateTime.MinValue,
                item.Size.HasValue ? Convert.ToInt64(item.Size.Value) : 0L,
                item.ETag);
        }

        public void Dispose()
        {
            _storageClient?.Dispose();
        }

        private string BuildObjectName(string path)
        {
            // Example: prefix "/images/" and path "/a/b.png" give "images/a/b.png". With no
            // prefix, the path is returned without its leading slashes.
            var relativePath = (path ?? string.Empty).TrimStart(PathSplitChar);
            var prefix = (_connectionString.Prefix ?? string.Empty).Trim(PathSplitChar);
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return relativePath;
            }

            return prefix + PathSplitChar + relativePath;
        }

        private string BuildDirectoryPrefix(string directoryPath)
        {
            // An empty directory with prefix "images" gives "images/", which already ends in the
            // separator. Without a prefix, it stays empty, so the whole bucket is listed.
            var objectName = BuildObjectName(directoryPath ?? string.Empty).TrimStart(PathSplitChar);
            if (string.IsNullOrEmpty(objectName))
            {
                return objectName;
            }

            return objectName.EndsWith(PathSplitChar.ToString(), StringComparison.Ordinal) ? objectName : $"{objectName}{PathSplitChar}";
        }

        private string TrimConfiguredPrefix(string objectName)
        {
            var prefix = (_connectionString.Prefix ?? string.Empty).Trim(PathSplitChar);
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return objectName;
            }

            var fullPrefix = prefix + PathSplitChar;
            // Names outside the configured prefix are returned unchanged.
            return objectName.StartsWith(fullPrefix, StringComparison.Ordinal) ? objectName.Substring(fullPrefix.Length) : objectName;
        }
    }
}
