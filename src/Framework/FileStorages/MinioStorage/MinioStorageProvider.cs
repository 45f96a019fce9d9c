/*
 * Implements the file-storage interface over one MinIO bucket. Each operation builds an argument
 * object from the configured bucket name and the object key, then sends it through one client that
 * is created on first use and kept. Reads buffer the whole object in memory and return it rewound.
 * Listings run a non-recursive prefix query and split the items into files and directories by
 * their directory flag. GetObjectStat blocks on the asynchronous stat call.
 */
using Minio;
using Minio.DataModel;
using Minio.DataModel.Args;
using Minio.Exceptions;
using Minio.ApiEndpoints;
using System.Reactive.Linq;

namespace Allevik.Framework.FileStorages.MinioStorage;

public class MinioStorageProvider : IAllevikFileStorage
{
    private IMinioClient _minioClient;
    const char splitChar = '/';
    /// <summary>
    /// Built from the connection settings' endpoint, credentials and scheme on first access, then
    /// cached in _minioClient for later calls.
    /// </summary>
    public IMinioClient MinioClient
    {
        get {
            if (_minioClient == null) {
                _minioClient = new MinioClient()
                    .WithEndpoint(this.ConnectionString.Endpoint)
                    .WithCredentials(this.ConnectionString.AccessKey, this.ConnectionString.SecretKey)
                    .WithSSL(this.ConnectionString.IsSecure)
                    .Build();
            }
            return _minioClient;
        }
    }

    public MinioStorageConnectionString ConnectionString { get; }
    public char PathSplitChar => splitChar;

    public MinioStorageProvider(MinioStorageConnectionString connectionString)
    {
        this.ConnectionString = connectionString;
    }

    public async Task DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        await this.MinioClient.RemoveObjectAsync(new RemoveObjectArgs()
            .WithObject(path)
            .WithBucket(this.ConnectionString.BucketName)
        );
    }

    public void Dispose()
    {
        // Goes through the property, which builds a client first if none was created yet.
        this.MinioClient?.Dispose();
    }


    public async Task<bool> IsExistAsync(string path, CancellationToken cancellationToken = default) {
        try {
            // 尝试获取对象的元数据
            var statObjectArgs = new StatObjectArgs()
                            .WithBucket(this.ConnectionString.BucketName)
                            .WithObject(path);
            // A missing object surfaces as ObjectNotFoundException, mapped to false below. Any
            // other failure propagates to the caller.
            await this.MinioClient.StatObjectAsync(statObjectArgs);
            return true;
        } catch (ObjectNotFoundException) {
            return false;
        }
    }

    public async Task PutAsync(Stream stream, string path, CancellationToken cancellationToken = default)
    {
        // The declared size is the whole length, so the stream is rewound to upload all of it.
        stream.Position = 0;
        // Setting Position above needs a seekable stream, and the declared size is the full
        // Length.
        await this.MinioClient.PutObjectAsync(new PutObjectArgs()
            .WithStreamData(stream)
            .WithBucket(this.ConnectionString.BucketName)
            .WithObject(path)
            .WithObjectSize(stream.Length));
    }

    public async Task<Stream> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        // The whole object is copied into this buffer inside the callback, so memory use grows
        // with object size.
        var memoryStream = new MemoryStream();
        await this.MinioClient.GetObjectAsync(
            new GetObjectArgs()
            .WithBucket(this.ConnectionString.BucketName)
            .WithObject(path)
            .WithCallbackStream(
                async (stream, cancellationToken) => {
                    await stream.CopyToAsync(memoryStream);
                    await memoryStream.FlushAsync();
                }));

        if (memoryStream.CanSeek) {
            // Rewinding lets the caller read from the first byte; without it the stream would sit
            // at its end and read nothing.
            memoryStream.Seek(0, SeekOrigin.Begin);
        }

        return memoryStream;

    }

    public Task RenameAsync(string originPath, string newPath, CancellationToken cancellationToken = default)
    {
        // Every call throws, whatever the paths.
        throw new NotSupportedException();
    }

    public async Task<List<string>> GetFilesAsync(string directoryPath, CancellationToken cancellationToken = default)
    {
        // Replay with AutoConnect starts the listing at the first subscription and replays its
        // items to later subscribers. The Wait below therefore sees the same sequence without
        // sending a second list request.
        var observable = ListObjectAsync(directoryPath, isRecursiveSearch: false, cancellationToken).Replay().AutoConnect();
        var fileList = new List<string>();
        // The error and completion handlers do nothing. Wait still blocks until the sequence ends,
        // rethrows a listing error, and uses DefaultIfEmpty so that a prefix matching nothing
        // returns an empty list instead of throwing.
        observable.Subscribe(
                item => {
                    if (!item.IsDir) {
                        fileList.Add(item.Key);
                    }
                },
                ex => { },
                () => { }
            );

        // 等待枚举完成
        observable.DefaultIfEmpty().Wait();

        // By this point Wait has blocked until the listing completed, so the list is full and is
        // only wrapped in a finished task.
        return await Task.FromResult(fileList);

    }

    public async Task<List<string>> GetDirectoriesAsync(string directoryPath, CancellationToken cancellationToken = default)
    {
        var observable = ListObjectAsync(directoryPath,  isRecursiveSearch: false, cancellationToken).Replay().AutoConnect();
        var directoriesList = new List<string>();
        observable.Subscribe(
                item => {
                    // In a non-recursive listing, directory items are the prefixes one level below
                    // the requested path.
                    if (item.IsDir) {
                        directoriesList.Add(item.Key);
                    }
                },
                ex => { },
                () => { }
            );

        // 等待枚举完成
        observable.DefaultIfEmpty().Wait();

        return await Task.FromResult(directoriesList);
    }

    private IObservable<Item> ListObjectAsync(string directoryPath, bool isRecursiveSearch, CancellationToken cancellationToken)
    {
        // A slash is appended so that "a" lists the contents of "a/" and not siblings such as
        // "ab.txt"; an empty path lists the bucket root.
        var objectName = directoryPath == "" || directoryPath.EndsWith("/") ? directoryPath : directoryPath + "/";
        // Non-recursive, so objects deeper than one level appear only as their directory item.
        var listObjectsArgs = new ListObjectsArgs()
            .WithBucket(this.ConnectionString.BucketName)
            .WithPrefix(objectName)
            .WithRecursive(isRecursiveSearch);

        return this.MinioClient.ListObjectsAsync(listObjectsArgs, cancellationToken);
    }

    public (DateTime LastModified, long Size, string ETag) GetObjectStat(string path, CancellationToken cancellationToken)
    {
        var statObjectArgs = new StatObjectArgs()
            .WithBucket(this.ConnectionString.BucketName)
            .WithObject(path);

        // Blocks the calling thread until the stat completes. A missing object throws here instead
        // of returning a value.
        var result = this.MinioClient.StatObjectAsync(statObjectArgs).GetAwaiter().GetResult();

        return (result.LastModified, result.Size, result.ETag);
    }
}
