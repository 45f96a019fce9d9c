/*
 * EF Core value converter that encrypts a string or byte-array property on its way to the database
 * and decrypts it on the way back, using the given IEncryptionProvider. StorageFormat Default or
 * Base64 stores the ciphertext as Base64 text; any other format stores the raw bytes. When
 * decryption throws, the read returns the stored value in its stored form instead of failing.
 */
using System;
using Microsoft.EntityFrameworkCore.DataEncryption;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Allevik.Framework.EntityFrameworkCore.DataEncryption.Attributes;

namespace Allevik.Framework.EntityFrameworkCore.DataEncryption.Internal
{
    internal sealed class EncryptionConverter<TModel, TProvider> : ValueConverter<TModel, TProvider>
    {
        public EncryptionConverter(IEncryptionProvider encryptionProvider, StorageFormat storageFormat, ConverterMappingHints mappingHints = null)
            : base(x => Encrypt<TModel, TProvider>(x, encryptionProvider, storageFormat),
                   x => Decrypt<TProvider, TModel>(x, encryptionProvider, storageFormat), mappingHints)
        {

        }

        private static TOutput Encrypt<TInput, TOutput>(TInput input, IEncryptionProvider encryptionProvider, StorageFormat storageFormat)
        {
            // Null or empty strings, and any type other than string or byte[], give the provider
            // null input.
            var inputBytes = input switch
            {
                string value => !string.IsNullOrEmpty(value) ? System.Text.Encoding.UTF8.GetBytes(value) : null,
                byte[] => input as byte[],
                _ => null
            };

            var encryptedBytes = encryptionProvider.Encrypt(inputBytes!);
            // A null result from the provider yields default(TOutput), e.g. null for a string
            // column.
            if (encryptedBytes == null)
                return default;

            object storedValue = storageFormat switch
            {
                StorageFormat.Default or StorageFormat.Base64  => Convert.ToBase64String(encryptedBytes),
                _ => encryptedBytes
            };
            // ChangeType turns the Base64 string or byte array into the column type; e.g. "abc"
            // becomes 3 UTF-8 bytes, then ciphertext, then its Base64 text.
            return (TOutput)Convert.ChangeType(storedValue, typeof(TOutput));
        }

        private static TModel Decrypt<TInput, TOutput>(TProvider input, IEncryptionProvider encryptionProvider, StorageFormat storageFormat)
        {
            var modelType = typeof(TModel);
            
            byte[] encryptedBytes = null;
            switch (storageFormat)
            {
                // A stored value that is not valid Base64, e.g. "abc", whose length of 3 is not a
                // multiple of 4, is read as ASCII bytes instead.
                case StorageFormat.Default or StorageFormat.Base64:
                {
                    // This is Base64 string after encrypt. Try convert to bytes array manually.
                    if(IsBase64String(input.ToString()))
                        encryptedBytes = Convert.FromBase64String(input.ToString());
                    else
                        encryptedBytes = System.Text.Encoding.ASCII.GetBytes(input.ToString());
                    break;
                }
                default:
                {
                    encryptedBytes = input as byte[];
                    break;
                }
            }

            object obj = null!;
            try
            {
                var decryptedBytes = encryptionProvider.Decrypt(encryptedBytes);

                // If decryption gives null for a string model, obj stays null.
                if (decryptedBytes != null && modelType == typeof(string))
                {
                    // Trim removes NUL characters at both ends of the decrypted text, e.g.
                    // "abc\0\0" becomes "abc".
                    obj = System.Text.Encoding.UTF8.GetString(decryptedBytes).Trim('\0');
                }
                else if(modelType == typeof(byte[]))
                {
                    obj = decryptedBytes;
                }
            }
            catch (Exception)
            {
                // The fallback returns the stored Base64 text or the raw bytes unchanged.
                switch (storageFormat)
                {
                    case StorageFormat.Default or StorageFormat.Base64:
                    {
                        obj = input.ToString()!;
                        break;
                    }
                    default:
                    {
                        obj = encryptedBytes;
                        break;
                    }
                }
            }
            return (TModel)Convert.ChangeType(obj, typeof(TModel));
        }


        /// <summary>
        /// Tests the string by attempting a full decode and throws the bytes away, so a valid value
        /// is decoded twice in Decrypt.
        /// </summary>
        public static bool IsBase64String(string input)
        {
            try {
                Convert.FromBase64String(input);
                return true;
            } catch (FormatException) {
                return false;
            }
        }
    }
}
