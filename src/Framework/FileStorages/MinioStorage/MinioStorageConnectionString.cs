namespace Allevik.Framework.FileStorages.MinioStorage
{
    public class MinioStorageConnectionString
    {
        public string Scheme { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public string BucketName { get; set; }

        public string AccessKey { get; set; }

        public string SecretKey { get; set; }

        /// <summary>
        /// True only for the https scheme, in any letter case; a null scheme gives false.
        /// </summary>
        public bool IsSecure => this.Scheme?.ToLower()?.Equals("https") ?? false;

        public string Endpoint => $"{this.Host}:{this.Port}";

        public static bool TryParse(string connectionString, out MinioStorageConnectionString connString)
        {
            Uri uri;
            if (Uri.TryCreate(connectionString, UriKind.Absolute, out uri))
            {
                connString = new MinioStorageConnectionString
                {
                    Scheme = uri.Scheme,
                    Host = uri.Host,
                    Port = uri.Port
                };

                // Exactly one colon is required. No user info splits to a single empty element and
                // fails, as does a secret containing a colon.
                var userInfo = uri.UserInfo.Split(':');
                if (userInfo.Length == 2) {
                    connString.AccessKey = userInfo[0];
                    connString.SecretKey = userInfo[1];
                } else {
                    return false;
                }

                // Trimming the slashes lets "/files/" count as one segment, while "/a/b" gives two
                // and fails. An empty path gives one empty segment, so parsing succeeds with an
                // empty BucketName.
                var segments = uri.AbsolutePath.Trim('/').Split('/');
                if (segments.Length == 1) {
                    connString.BucketName = segments[0];
                } else {
                    return false;
                }


                return true;
            }

            connString = null;
            return false;
        }
    }
}
