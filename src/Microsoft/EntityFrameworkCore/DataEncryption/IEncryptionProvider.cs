/*
 * Transforms byte arrays in both directions: one method encrypts and one decrypts.
 */
namespace Microsoft.EntityFrameworkCore.DataEncryption;

public interface IEncryptionProvider
{
    byte[] Encrypt(byte[] input);

    byte[] Decrypt(byte[] input);
}
