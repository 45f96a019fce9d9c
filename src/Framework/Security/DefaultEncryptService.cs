using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Allevik.Framework.Security;

/// <summary>
/// The framework's default IEncryptService: salt-encrypted text is "SALT:" followed by the Base64 of
/// an AES-CBC IV and ciphertext, with the key derived from the salt.
/// </summary>
public class DefaultEncryptService : IEncryptService
{
    private const string Salt = "Allevik.Framework";
    private const string SaltPrefix = "SALT:";
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes(Salt));

    public string SaltEncryptString(string str)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(str), aes.IV);
        return SaltPrefix + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public string SaltDecryptString(string str)
    {
        if (str?.StartsWith(SaltPrefix, StringComparison.Ordinal) != true)
        {
            throw new FormatException("The text is not salt-encrypted");
        }

        var data = Convert.FromBase64String(str.Substring(SaltPrefix.Length));
        using var aes = Aes.Create();
        aes.Key = Key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }

    /// <summary>
    /// For text that is not salt-encrypted: false, and val is the input unchanged.
    /// </summary>
    public bool TrySaltDecrypt(string str, out string val)
    {
        try
        {
            val = SaltDecryptString(str);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            val = str;
            return false;
        }
    }

    public string Encode(byte[] buffers) => Convert.ToBase64String(buffers);

    public byte[] EncodeToBytes(byte[] buffers) => Encoding.ASCII.GetBytes(Encode(buffers));

    public byte[] EncodeToBytes(string str, Encoding coding) => EncodeToBytes(coding.GetBytes(str));

    public string Md5EncryptString(string str) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(str)));

    public string Md5EncryptStringBySalt(string str) => Md5EncryptString(Salt + str);
}

public class EncryptServiceRegister : IAllevikCoreServiceRegister
{
    public int Order => 0;

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        // TryAdd keeps an IEncryptService the app registered.
        services.TryAddSingleton<IEncryptService, DefaultEncryptService>();
    }
}
