/*
 * Abstracts a file store addressed by string paths. It covers write, read, delete, existence
 * check, rename, and listing of the files and subdirectories under a directory. Every operation is
 * async except the object status lookup.
 */
namespace Allevik.Framework.FileStorages;

/// <summary>
/// Extends IDisposable, so whoever creates an instance is responsible for disposing it.
/// </summary>
public interface IAllevikFileStorage : IDisposable
{
    char PathSplitChar { get; }

    Task PutAsync(Stream stream, string path, CancellationToken cancellationToken = default);

    Task<Stream> ReadAsync(string path, CancellationToken cancellationToken = default);

    Task DeleteAsync(string path, CancellationToken cancellationToken = default);

    Task<bool> IsExistAsync(string path, CancellationToken cancellationToken = default);

    Task RenameAsync(string originPath, string newPath, CancellationToken cancellationToken = default);

    Task<List<string>> GetFilesAsync(string directoryPath, CancellationToken cancellationToken = default);

    Task<List<string>> GetDirectoriesAsync(string directoryPath, CancellationToken cancellationToken = default);


    /// <summary>
    /// 获取目录的状态， 如果使用S3存储， 返回的内容和目录无关， 返回的是默认的文件夹
    /// </summary>
    /// <returns>source又创建时间, size文件夹下文件大小的总和, etag: S3专用项, 如果不是S3存储， 会返回s3的类型</returns>
    (DateTime LastModified, long Size, string ETag) GetObjectStat(string path, CancellationToken cancellationToken = default);
}
