/*
 * Annotation keys that PropertyBuilderExtensions.IsEncrypted writes to mark a property as
 * encrypted and to record its StorageFormat.
 */
namespace Allevik.Framework.EntityFrameworkCore.DataEncryption.Internal;

internal class PropertyAnnotations
{
    public const string IsEncrypted = "Microsoft.EntityFrameworkCore.DataEncryption.IsEncrypted";
    public const string StorageFormat = "Microsoft.EntityFrameworkCore.DataEncryption.StorageFormat";
}
