/*
 * AES key sizes stored as uint, where each value is the key length in bits.
 */
namespace Microsoft.EntityFrameworkCore.DataEncryption.Providers;

public enum AesKeySize : uint
{
    AES128Bits = 128,
    AES192Bits = 192,
    AES256Bits = 256
}
