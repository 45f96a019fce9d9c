namespace Allevik.Framework.FileStorages.S3Storage;

public class S3StorageConnectionString
{
    /// <summary>
    /// The full URL of the S3 service, e.g. https://s3.example.com; the client's ServiceURL.
    /// </summary>
    public string Endpoint { get; set; }

    public string AccessKey { get; set; }

    public string SecretKey { get; set; }

    public string BucketName { get; set; }

    /// <summary>
    /// True when the endpoint is an https URL.
    /// </summary>
    public bool IsSecure => Endpoint?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ?? false;
}
