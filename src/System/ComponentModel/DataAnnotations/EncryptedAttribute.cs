/*
 * Marks a property, at most once and not inherited, with a StorageFormat. The parameterless
 * constructor uses StorageFormat.Default.
 */
using Allevik.Framework.EntityFrameworkCore.DataEncryption.Attributes;

namespace System.ComponentModel.DataAnnotations
{
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
public sealed class EncryptedAttribute : Attribute
{
	public StorageFormat Format { get; }

	public EncryptedAttribute(StorageFormat format)
	{
		Format = format;
	}

	public EncryptedAttribute()
		: this(StorageFormat.Default)
	{
	}
}
}
