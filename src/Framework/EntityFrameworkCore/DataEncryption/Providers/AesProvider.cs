using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore.DataEncryption;
using Microsoft.EntityFrameworkCore.DataEncryption.Providers;

namespace Allevik.Framework.EntityFrameworkCore.DataEncryption.Providers;

/// <summary>
/// AES-CBC with PKCS7 padding under a fixed key and IV, so equal values encrypt alike.
/// </summary>
public class AesProvider : IEncryptionProvider
{
    private readonly byte[] _key;
    private readonly byte[] _iv;

    public AesProvider(byte[] key, byte[] iv)
    {
        _key = key;
        _iv = iv;
    }

    public byte[] Encrypt(byte[] input)
    {
        if (input == null)
            return null;
        using var aes = Aes.Create();
        aes.Key = _key;
        return aes.EncryptCbc(input, _iv);
    }

    public byte[] Decrypt(byte[] input)
    {
        if (input == null)
            return null;
        using var aes = Aes.Create();
        aes.Key = _key;
        return aes.DecryptCbc(input, _iv);
    }

    /// <summary>
    /// A new random key of the given size, with a random IV.
    /// </summary>
    public static AesKeyInfo GenerateKey(AesKeySize keySize)
    {
        using var aes = Aes.Create();
        aes.KeySize = (int)keySize;
        aes.GenerateKey();
        aes.GenerateIV();
        return new AesKeyInfo(aes.Key, aes.IV);
    }
}
