/*
 * Immutable pair of AES key and IV byte arrays that only its own assembly can construct, with
 * equality operators.
 */
namespace Allevik.Framework.EntityFrameworkCore.DataEncryption.Providers;

/// <summary>
/// AES密钥
/// </summary>
public readonly struct AesKeyInfo : IEquatable<AesKeyInfo>
{
    public byte[] Key { get; }
    
    public byte[] IV { get; }
    
    internal AesKeyInfo(byte[] key, byte[] iv)
    {
        Key = key;
        IV = iv;
    }
    
    /// <summary>
    /// Compares the array references, not their bytes, so two instances built from equal but
    /// separate arrays are unequal; GetHashCode uses the same references.
    /// </summary>
    public bool Equals(AesKeyInfo other) => Key == other.Key && IV == other.IV;

    public override bool Equals(object obj) => obj is AesKeyInfo other && Equals(other);

    public override int GetHashCode() => (Key, IV).GetHashCode();

    public static bool operator ==(AesKeyInfo left, AesKeyInfo right) => left.Equals(right);

    public static bool operator !=(AesKeyInfo left, AesKeyInfo right) => !left.Equals(right);
}
