/*
 * Implements the file-storage interface over one S3-compatible bucket with the AWS SDK. Settings
 * are read once at construction from the "AppSetting:S3Storage" section of appsettings.json and
 * its environment-specific variant. The client is created lazily on first use. For an https
 * endpoint with a configured certificate path, that creation loads a certificate into a
 * process-wide trusted list and installs an HTTP client factory. The factory's validator then
 * accepts chain errors when the chain reaches a trusted certificate. Listings page through
 * ListObjectsV2 with a slash delimiter, and renaming is a copy followed by a delete.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Allevik.Framework.FileStorages.S3Storage;

public class S3StorageProvider : IAllevikFileStorage
{
    private readonly S3StorageConnectionString _connectionString;
    private readonly S3StorageSettings _s3Settings;
    private IAmazonS3 _s3Client;
    private const char splitChar = '/';
    //  存储受信任证书的静态集合
    private static readonly List<X509Certificate2> _trustedCertificates = new List<X509Certificate2>();
    private static readonly object _certificateLock = new object();
    private string _bucketName => this._connectionString.BucketName;

    public IAmazonS3 S3Client
    {
        get
        {
            if (_s3Client == null) {
                //  配置 AWS 凭证
                var awsCredentials = new Amazon.Runtime.BasicAWSCredentials(
                        this._connectionString.AccessKey, this._connectionString.SecretKey);

                //  配置 S3 客户端
                var s3Config = new AmazonS3Config
                {
                    ServiceURL = this._connectionString.Endpoint,
                    ForcePathStyle = this._s3Settings.ForcePathStyle ?? true,
                };

                //  对于 HTTPS 连接，直接设置自定义证书验证回调
                if (this._connectionString.IsSecure &&
                    !string.IsNullOrEmpty(this._s3Settings.CertificatePath))
                {
                    //  正确的做法：声明使用 HTTPS
                    s3Config.UseHttp = false;
                    // Loaded before the factory is installed, so the validator finds the
                    // certificate when the first request is made. FindCertificatePath's fallback
                    // locations are consulted only here, so they matter only when a configured
                    // path is set but does not resolve.
                    LoadAndTrustCertificateFromConfig();
                    s3Config.HttpClientFactory = new CustomHttpClientFactory(
                        CustomS3CertificateValidator);
                }

                // Of two concurrent first calls, one keeps its client and the other disposes its own.
                var client = new AmazonS3Client(awsCredentials, s3Config);
                if (Interlocked.CompareExchange(ref _s3Client, client, null) != null) client.Dispose();

            }
            return _s3Client;
        }
    }

    public char PathSplitChar => splitChar;


    public S3StorageProvider(S3StorageConnectionString connectionString)
    {
        this._connectionString = connectionString;
        // Settings are read once per provider. Later configuration changes do not reach an
        // existing instance.
        this._s3Settings = LoadS3Settings();
    }

    public async Task PutAsync(Stream stream, string path, CancellationToken cancellationToken = default)
    {
        var putRequest = new PutObjectRequest
        {
            BucketName = this._bucketName,
            Key = path,
            InputStream = stream
        };
        await this.S3Client.PutObjectAsync(putRequest, cancellationToken);
    }

    public async Task<Stream> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        var getRequest = new GetObjectRequest
        {
            BucketName = this._bucketName,
            Key = path
        };
        var response = await this.S3Client.GetObjectAsync(getRequest, cancellationToken);
        // Returns the network response stream itself, not a buffered copy, so the caller reads
        // from the connection and must dispose it.
        return response.ResponseStream;
    }

    public async Task DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        var deleteRequest = new DeleteObjectRequest
        {
            BucketName = this._bucketName,
            Key = path
        };
        await this.S3Client.DeleteObjectAsync(deleteRequest, cancellationToken);
    }

    public async Task<bool> IsExistAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            var metadataRequest = new GetObjectMetadataRequest
            {
                BucketName = this._bucketName,
                Key = path
            };
            await this.S3Client.GetObjectMetadataAsync(metadataRequest, cancellationToken);
            return true;
        }
        catch (AmazonS3Exception ex) when(ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public async Task RenameAsync(string originPath, string newPath, CancellationToken cancellationToken = default)
    {
        var copyRequest = new CopyObjectRequest
        {
            SourceBucket = this._bucketName,
            SourceKey = originPath,
            DestinationBucket = this._bucketName,
            DestinationKey = newPath
        };
        // If the copy throws, nothing is deleted. If the delete then fails, the object exists
        // under both keys.
        await this.S3Client.CopyObjectAsync(copyRequest, cancellationToken);

        //  删除原文件
        await DeleteAsync(originPath, cancellationToken);
    }

    public async Task<List<string>> GetFilesAsync(string directoryPath, CancellationToken cancellationToken = default)
    {
        // The prefix is used as given, with no slash appended. "docs" therefore also matches a key
        // such as "docs2.txt". Keys with a further slash after the prefix are rolled into
        // CommonPrefixes and left out of S3Objects. For example, prefix "docs/" over "docs/a.txt"
        // and "docs/img/b.png" yields files ["docs/a.txt"] and directories ["docs/img/"].
        var listRequest = new ListObjectsV2Request
        {
            BucketName = this._bucketName,
            Prefix = directoryPath,
            Delimiter = "/"
        };
        var fileList = new List<string>();
        ListObjectsV2Response response;
        do
        {
            // One response holds at most one page (1000 entries); the token asks for the next.
            response = await this.S3Client.ListObjectsV2Async(listRequest, cancellationToken);
            foreach (var s3Object in response.S3Objects)
            {
                fileList.Add(s3Object.Key);
            }
            listRequest.ContinuationToken = response.NextContinuationToken;
        } while (response.IsTruncated);
        return fileList;
    }

    public async Task<List<string>> GetDirectoriesAsync(string directoryPath, CancellationToken cancellationToken = default)
    {
        var listRequest = new ListObjectsV2Request
        {
            BucketName = this._bucketName,
            Prefix = directoryPath,
            Delimiter = "/"
        };
        var directories = new List<string>();
        ListObjectsV2Response response;
        do
        {
            response = await this.S3Client.ListObjectsV2Async(listRequest, cancellationToken);
            // Each common prefix is the full key prefix ending in the delimiter, such as
            // "docs/img/".
            directories.AddRange(response.CommonPrefixes);
            listRequest.ContinuationToken = response.NextContinuationToken;
        } while (response.IsTruncated);
        return directories;
    }

    public (DateTime LastModified, long Size, string ETag) GetObjectStat(string path, CancellationToken cancellationToken = default)
    {
        var objectStat = new GetObjectMetadataRequest
        {
            BucketName = this._bucketName,
            Key = path,
        };

        // Blocks the calling thread. A missing object throws AmazonS3Exception with status
        // NotFound instead of returning.
        var result = this.S3Client.GetObjectMetadataAsync(objectStat, cancellationToken).GetAwaiter().GetResult();

        return (result.LastModified, result.ContentLength, result.ETag);
    }

    public void Dispose()
    {
        // Goes through the property, which creates a client first if none exists.
        this.S3Client?.Dispose();
    }

    /// <summary>
    /// 自定义 S3 证书验证回调
    /// </summary>
    private static bool CustomS3CertificateValidator(
        HttpRequestMessage requestMessage,
        X509Certificate2 certificate,
        X509Chain chain,
        System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        // A certificate passes if the platform accepts it. Otherwise it passes only when its only
        // fault is the chain and a chain built with the configured certificates contains one of
        // them, matched by thumbprint.
        try
        {
            //  如果没有 SSL 错误，直接接受
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // A wrong host name or a missing certificate is never overridden.
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                return false;
            }

            //  如果没有受信任的证书，拒绝
            lock (_certificateLock)
            {
                // With an empty list, for example after certificate loading failed, every chain
                // error is rejected.
                if (_trustedCertificates.Count == 0)
                {
                    return false;
                }
            }

            //  手动验证证书链
            using var customChain = new X509Chain();
            // Revocation is not checked and an unknown root is allowed, so Build can succeed for a
            // private or self-signed authority supplied through ExtraStore. The thumbprint check
            // below then decides.
            customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            customChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

            //  添加信任的证书到链
            lock (_certificateLock)
            {
                foreach (var trustedCert in _trustedCertificates)
                {
                    customChain.ChainPolicy.ExtraStore.Add(trustedCert);
                }
            }

            //  构建和验证证书链
            if (!customChain.Build(certificate))
            {
                // A failed build means the chain did not validate even with the extra certificates
                // and relaxed policy.
                return false;
            }

            //  证书链中必须包含受信任的证书
            lock (_certificateLock)
            {
                foreach (var element in customChain.ChainElements)
                {
                    // The leaf certificate counts too, so a server certificate placed directly in
                    // the trusted list is accepted.
                    if (_trustedCertificates.Exists(c => c.Thumbprint == element.Certificate.Thumbprint))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        catch (Exception)
        {
            // Any failure while building or checking the chain rejects the connection.
            return false;
        }
    }

    /// <summary>
    /// 从配置读取证书路径并添加为受信任证书
    /// </summary>
    private void LoadAndTrustCertificateFromConfig()
    {
        try
        {
            var certificatePath = FindCertificatePath();
            if (!string.IsNullOrEmpty(certificatePath) && File.Exists(certificatePath))
            {
                // The file is read by path, and X509Certificate2 throws on an unreadable format;
                // that exception is caught below.
                var certificate = new X509Certificate2(certificatePath);

                lock (_certificateLock)
                {
                    //  避免重复添加相同证书
                    if (!_trustedCertificates.Exists(c => c.Thumbprint == certificate.Thumbprint))
                    {
                        _trustedCertificates.Add(certificate);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            //  忽略证书加载错误，不影响S3正常使用
            Console.WriteLine($"Error loading certificate: {ex.Message}");
        }
    }

    /// <summary>
    /// 查找证书文件路径
    /// </summary>
    private string FindCertificatePath()
    {
        //  1. 检查配置中的路径
        string ResolvePath(string path) {
            // Resolves one candidate to an existing file, or null when it is empty or does not
            // exist.
            if (string.IsNullOrEmpty(path)) {
                return null;
            }
            if (Path.IsPathRooted(path)) {
                if (File.Exists(path)) {
                    return path;
                }
            } else {
                // A relative path is combined with the application base directory, not the working
                // directory. "certs/ca.pem" becomes BaseDirectory/certs/ca.pem.
                var projectPath = Path.Combine(AppContext.BaseDirectory, path);
                if (File.Exists(projectPath)) {
                    return projectPath;
                }
            }
            return default;
        }

        var configPath = ResolvePath(_s3Settings.CertificatePath);
        if (configPath != null) {
            return configPath;
        }


        // The configured path wins, then the S3_CERT_PATH environment variable, then the fixed
        // file names below, in array order.
        var envCertPath = ResolvePath(Environment.GetEnvironmentVariable("S3_CERT_PATH"));
        if (envCertPath != null) {
            return envCertPath;
        }

        var searchDirs = new[]
        {
            AppContext.BaseDirectory,
        };

        var certPatterns = new[]
        {
            "s3-cert.pem",
            "cert.pem",
            "certificate.pem",
            "ssl.pem",
            "server.pem",
            "s3.crt",
            "cert.crt"
        };

        foreach (var dir in searchDirs)
        {
            foreach (var pattern in certPatterns)
            {
                var certPath = Path.Combine(dir, pattern);
                if (File.Exists(certPath))
                {
                    // The first name in certPatterns that exists is returned, so "s3-cert.pem"
                    // takes precedence over "cert.pem".
                    return certPath;
                }
            }
        }

        return null;
    }

    private S3StorageSettings LoadS3Settings()
    {

        //  使用Configuration API 读取配置文件
        try
        {
            var configurationBuilder = new ConfigurationBuilder();
            // Files are found relative to the application base directory, not the working
            // directory.
            configurationBuilder.SetBasePath(AppContext.BaseDirectory);

            //  添加配置文件
            configurationBuilder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);

            //  添加环境特定配置 (如 appsettings.Development.json)
            var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            // When the variable is unset, the name becomes "appsettings..json". The file is
            // optional, so a missing file is skipped.
            configurationBuilder.AddJsonFile($"appsettings.{environment}.json", optional: true);

            var configuration = configurationBuilder.Build();

            //  读取 S3Storage 配置节
            var s3Settings = new S3StorageSettings();
            // A missing section leaves both properties null, which disables the custom certificate
            // handling and makes ForcePathStyle default to true.
            configuration.GetSection("AppSetting:S3Storage").Bind(s3Settings);

            return s3Settings;
        }
        catch (Exception ex)
        {
            //  读取配置失败，输出警告但不影响程序运行
            Console.WriteLine($"Error loading S3 settings: {ex.Message}");
            // Any failure yields empty settings, which has the same effect as a missing section.
            return new S3StorageSettings();
        }
    }

    //   安全的自定义 HttpClientFactory
    private class CustomHttpClientFactory : Amazon.Runtime.HttpClientFactory
    {
        private readonly Func<HttpRequestMessage, X509Certificate2, X509Chain, System.Net.Security.SslPolicyErrors, bool> _serverCertificateValidationCallback;

        public CustomHttpClientFactory(
            Func<HttpRequestMessage, X509Certificate2, X509Chain, System.Net.Security.SslPolicyErrors, bool> serverCertificateValidationCallback)
        {
            // A null callback is rejected at construction instead of on the first request.
            this._serverCertificateValidationCallback = serverCertificateValidationCallback ?? throw new ArgumentNullException(nameof(serverCertificateValidationCallback));
        }

        public override HttpClient CreateHttpClient(Amazon.Runtime.IClientConfig clientConfig)
        {
            // Every call creates a new handler and HttpClient that carry the same validation
            // callback.
            return new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = this._serverCertificateValidationCallback
            });
        }
    }

    private class S3StorageSettings
    {
        public string CertificatePath { get; set; }
        public bool? ForcePathStyle { get; set; }
    }
}
