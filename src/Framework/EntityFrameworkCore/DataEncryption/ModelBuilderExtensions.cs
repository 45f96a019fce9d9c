using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.DataEncryption;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Allevik.Framework.EntityFrameworkCore.DataEncryption.Attributes;
using Allevik.Framework.EntityFrameworkCore.DataEncryption.Internal;

namespace Allevik.Framework.EntityFrameworkCore.DataEncryption;

public static class ModelBuilderExtensions
{
    /// <summary>
    /// Stores every string or byte[] property marked [Encrypted] or IsEncrypted() encrypted with the
    /// provider; call it at the end of OnModelCreating, after the properties are configured.
    /// </summary>
    public static ModelBuilder UseEncryption(this ModelBuilder modelBuilder, IEncryptionProvider encryptionProvider)
    {
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(x => x.GetProperties()))
        {
            var attribute = property.PropertyInfo?.GetCustomAttribute<EncryptedAttribute>(false);
            if (attribute == null && property.FindAnnotation(PropertyAnnotations.IsEncrypted)?.Value is not true)
            {
                continue;
            }

            var storageFormat = attribute?.Format ?? (StorageFormat)(property.FindAnnotation(PropertyAnnotations.StorageFormat)?.Value ?? StorageFormat.Default);
            var converter = CreateConverter(property, encryptionProvider, storageFormat);
            if (converter != null)
            {
                property.SetValueConverter(converter);
            }
        }

        return modelBuilder;
    }

    /// <summary>
    /// Binary stores a byte[] column, Default and Base64 a string column; other property types stay as they are.
    /// </summary>
    private static ValueConverter CreateConverter(IMutableProperty property, IEncryptionProvider encryptionProvider, StorageFormat storageFormat)
    {
        var binary = storageFormat == StorageFormat.Binary;
        if (property.ClrType == typeof(string))
        {
            return binary
                ? new EncryptionConverter<string, byte[]>(encryptionProvider, storageFormat)
                : new EncryptionConverter<string, string>(encryptionProvider, storageFormat);
        }

        if (property.ClrType == typeof(byte[]))
        {
            return binary
                ? new EncryptionConverter<byte[], byte[]>(encryptionProvider, storageFormat)
                : new EncryptionConverter<byte[], string>(encryptionProvider, storageFormat);
        }

        return null;
    }
}
