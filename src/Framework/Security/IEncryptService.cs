/*
 * Declares salted string encryption and decryption, encoding of bytes or strings, and MD5 hashing
 * with or without salt.
 */
using System.Text;

namespace Allevik.Framework.Security
{
    public interface IEncryptService
    {
        string SaltDecryptString(string str);

        string SaltEncryptString(string str);

        /// <summary>
        /// Follows the Try pattern: it returns a success flag and gives the decrypted text through
        /// val.
        /// </summary>
        bool TrySaltDecrypt(string str, out string val);

        string Encode(byte[] buffers);

        byte[] EncodeToBytes(byte[] buffers);

        byte[] EncodeToBytes(string str, Encoding coding);

        /// <summary>
        /// Md5加密， 无盐
        /// </summary>
        string Md5EncryptString(string str);

        /// <summary>
        /// 带盐的同时也包含明文
        /// </summary>
        string Md5EncryptStringBySalt(string str);
    }
}
