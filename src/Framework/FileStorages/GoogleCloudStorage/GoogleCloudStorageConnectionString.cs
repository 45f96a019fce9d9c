/*
 * Holds the settings that locate objects in a Google Cloud Storage bucket: project id, bucket
 * name, key prefix and credential mode. FromLegacyFileClient builds them from a single
 * bucket-or-path string by splitting it at its first slash.
 */
namespace Allevik.Framework.FileStorages.GoogleCloudStorage
{
    public class GoogleCloudStorageConnectionString
    {
        public string ProjectId { get; set; }
        public string BucketName { get; set; }
        public string Prefix { get; set; }
        public string CredentialMode { get; set; } = "WorkloadIdentity";

        public static GoogleCloudStorageConnectionString FromLegacyFileClient(string projectId, string bucketNameOrPath, string credentialMode = null)
        {
            var result = new GoogleCloudStorageConnectionString
            {
                ProjectId = projectId,
                CredentialMode = string.IsNullOrWhiteSpace(credentialMode) ? "WorkloadIdentity" : credentialMode
            };

            // Example: " /media/images/thumbs/ " is trimmed to "media/images/thumbs", giving
            // bucket "media" and prefix "images/thumbs". Null or blank input gives an empty bucket
            // name.
            var normalized = (bucketNameOrPath ?? string.Empty).Trim().Trim('/');
            if (normalized.Contains("/"))
            {
                var index = normalized.IndexOf("/", System.StringComparison.Ordinal);
                result.BucketName = normalized.Substring(0, index);
                result.Prefix = normalized.Substring(index + 1).Trim('/');
            }
            else
            {
                result.BucketName = normalized;
                result.Prefix = string.Empty;
            }

            return result;
        }
    }
}
