namespace System.ComponentModel.DataAnnotations;

using Allevik.Framework.EntityFrameworkCore.DataEncryption.Attributes;

/// <summary>
/// Indicates that a property should be stored in an encrypted form in the database
/// and transparently decrypted when read.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
public sealed class EncryptedAttribute : Attribute
{
    public StorageFormat Format { get; }

    public EncryptedAttribute(StorageFormat format)
    {
        Format = format;
    }
    
    /// <summary>
    /// The parameterless form uses StorageFormat.Default, so a bare [Encrypted] stores the property
    /// in the default format.
    /// </summary>
    public EncryptedAttribute()
        : this(StorageFormat.Default)
    {
    }
}
