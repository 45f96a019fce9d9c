/*
 * Runs one shared scenario against the S3 and MinIO storage providers on a local S3-compatible
 * server, then tests where they differ. S3 gets listing across pages and a rename; MinIO gets
 * connection string parsing and a refused rename. A further test covers how Google Cloud Storage
 * connection strings split into bucket and prefix. Each test makes its own randomly named bucket,
 * so runs don't see each other's objects. StoreReadListAndDelete leaves dir/sub/b.txt in place,
 * and the S3 rename then moves it.
 */
using System.Security.Cryptography;
using System.Text;
using Allevik.Framework.FileStorages;
using Allevik.Framework.FileStorages.GoogleCloudStorage;
using Allevik.Framework.FileStorages.MinioStorage;
using Allevik.Framework.FileStorages.S3Storage;
using Minio.DataModel.Args;
using Xunit;

namespace Allevik.Framework.Tests;

/// <summary>
/// S3 and MinIO against the local S3 server (moto) that the test command starts.
/// </summary>
public class FileStorageTests
{
    /// <summary>
    /// S3_PORT chooses the local server's port, and 5000 is used when it is unset.
    /// </summary>
    private static readonly string Endpoint = "127.0.0.1:" + (Environment.GetEnvironmentVariable("S3_PORT") ?? "5000");

    /// <summary>
    /// Twelve lowercase hex characters from a GUID keep the name short and usable as a bucket name.
    /// </summary>
    private static string NewBucket() => "bucket-" + Guid.NewGuid().ToString("N")[..12];

    private static async Task PutText(IAllevikFileStorage storage, string path, string text)
        => await storage.PutAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)), path);

    private static async Task<string> ReadText(IAllevikFileStorage storage, string path)
    {
        await using var stream = await storage.ReadAsync(path);
        return await new StreamReader(stream).ReadToEndAsync();
    }

    /// <summary>
    /// What both stores do alike: put, read, list one level, stat, exist and delete.
    /// </summary>
    private static async Task StoreReadListAndDelete(IAllevikFileStorage storage)
    {
        await PutText(storage, "dir/a.txt", "hello storage");
        await PutText(storage, "dir/sub/b.txt", "b");
        Assert.Equal("hello storage", await ReadText(storage, "dir/a.txt"));
        // Listing goes one level deep, so dir/sub/b.txt appears only as the directory dir/sub/,
        // with a trailing slash.
        Assert.Equal(new[] { "dir/a.txt" }, await storage.GetFilesAsync("dir/"));
        Assert.Equal(new[] { "dir/sub/" }, await storage.GetDirectoriesAsync("dir/"));

        var stat = storage.GetObjectStat("dir/a.txt");
        // 13 is the UTF-8 length of "hello storage", and the ETag is expected to contain that
        // text's MD5 as lowercase hex.
        Assert.Equal(13, stat.Size);
        Assert.Contains(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("hello storage"))), stat.ETag);

        Assert.True(await storage.IsExistAsync("dir/a.txt"));
        await storage.DeleteAsync("dir/a.txt");
        Assert.False(await storage.IsExistAsync("dir/a.txt"));

        // A stream just written, still at its end, is stored whole; the root lists with an empty path.
        var written = new MemoryStream();
        written.Write("root"u8);
        // The stream sits at its end after writing, so getting all four bytes back shows that
        // PutAsync reads from the start.
        await storage.PutAsync(written, "root.txt");
        Assert.Equal("root", await ReadText(storage, "root.txt"));
        Assert.Equal(new[] { "root.txt" }, await storage.GetFilesAsync(""));
        // Only dir/ is left as a directory at the root, because dir/sub/b.txt survived the delete
        // of dir/a.txt.
        Assert.Equal(new[] { "dir/" }, await storage.GetDirectoriesAsync(""));
    }

    [Fact]
    public async Task S3_storage_stores_lists_renames_and_deletes()
    {
        var bucket = NewBucket();
        using var storage = new S3StorageProvider(new S3StorageConnectionString
        {
            Endpoint = "http://" + Endpoint, AccessKey = "test", SecretKey = "test", BucketName = bucket
        });
        await storage.S3Client.PutBucketAsync(bucket);
        await StoreReadListAndDelete(storage);

        // More than one page (1000 entries) of listing.
        await Task.WhenAll(Enumerable.Range(0, 1001).Select(i => PutText(storage, $"many/a{i:D4}", "x")).Append(PutText(storage, "many/z/x", "x")));
        Assert.Equal(1001, (await storage.GetFilesAsync("many/")).Count);
        Assert.Equal(new[] { "many/z/" }, await storage.GetDirectoriesAsync("many/"));

        await storage.RenameAsync("dir/sub/b.txt", "moved.txt");
        Assert.False(await storage.IsExistAsync("dir/sub/b.txt"));
        Assert.Equal("b", await ReadText(storage, "moved.txt"));
    }

    [Fact]
    public async Task Minio_storage_stores_lists_and_deletes_but_does_not_rename()
    {
        var bucket = NewBucket();
        // The string carries credentials as user:password before the host and names the bucket as
        // the single path segment; plain http makes it not secure.
        Assert.True(MinioStorageConnectionString.TryParse($"http://test:test@{Endpoint}/{bucket}", out var connectionString));
        Assert.False(connectionString.IsSecure);
        using var storage = new MinioStorageProvider(connectionString);
        await storage.MinioClient.MakeBucketAsync(new MakeBucketArgs().WithBucket(bucket));
        await StoreReadListAndDelete(storage);
        Assert.Empty(await storage.GetFilesAsync("empty/"));
        Assert.Empty(await storage.GetDirectoriesAsync("empty/"));

        await Assert.ThrowsAsync<NotSupportedException>(() => storage.RenameAsync("dir/sub/b.txt", "moved.txt"));
        // Parsing fails without credentials and when the path has more than one segment.
        Assert.False(MinioStorageConnectionString.TryParse($"http://{Endpoint}/{bucket}", out _));
        Assert.False(MinioStorageConnectionString.TryParse($"http://test:test@{Endpoint}/a/b", out _));
    }

    [Fact]
    public void Google_connection_string_splits_bucket_and_prefix()
    {
        // Outer slashes are dropped, the first segment becomes the bucket and the rest the prefix,
        // and the credential mode defaults to WorkloadIdentity.
        var nested = GoogleCloudStorageConnectionString.FromLegacyFileClient("project", "/media/a/b/");
        Assert.Equal(("media", "a/b", "WorkloadIdentity"), (nested.BucketName, nested.Prefix, nested.CredentialMode));
        var plain = GoogleCloudStorageConnectionString.FromLegacyFileClient("project", "media", "ServiceAccount");
        Assert.Equal(("media", "", "ServiceAccount"), (plain.BucketName, plain.Prefix, plain.CredentialMode));

        // An empty bucket or an empty project makes the provider constructor throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new GoogleCloudStorageProvider(GoogleCloudStorageConnectionString.FromLegacyFileClient("project", "")));
        Assert.Throws<ArgumentException>(() => new GoogleCloudStorageProvider(GoogleCloudStorageConnectionString.FromLegacyFileClient("", "media")));
    }
}
