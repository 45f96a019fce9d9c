using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Allevik.Framework.EntityFrameworkCore.DataEncryption.Attributes;
using Allevik.Framework.EntityFrameworkCore.DataEncryption.Internal;

namespace Allevik.Framework.EntityFrameworkCore.DataEncryption;

public static class PropertyBuilderExtensions
{
    /// <summary>
    /// Enables encryption for the property. The property should be of type <see cref="string"/> or <see cref="byte"/>[]
    /// </summary>
    /// <typeparam name="TProperty"></typeparam>
    /// <param name="builder"></param>
    /// <param name="storageFormat"></param>
    /// <returns></returns>
    public static PropertyBuilder<TProperty> IsEncrypted<TProperty>(this PropertyBuilder<TProperty> builder, StorageFormat storageFormat = StorageFormat.Default)
    {
        if (builder == null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        // Only records annotations; the actual conversion must be done by whatever reads these
        // keys when the model is built.
        builder.HasAnnotation(PropertyAnnotations.IsEncrypted, true);
        builder.HasAnnotation(PropertyAnnotations.StorageFormat, storageFormat);

        return builder;
    }
}
