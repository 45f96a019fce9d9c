namespace Allevik.Framework.EntityFrameworkCore.DataEncryption.Attributes;

/// <summary>
/// Defines the underlying format in which the data will be stored in the database.
/// </summary>
public enum StorageFormat
{
    /// <summary>
    /// Instructs the underlying database provided to default to its predefined data format for the corresponding CLR type being encrypted.
    /// </summary>
    /// <remarks>For instance, if MSSQL server automatically maps a CLR type of byte[] to the VARBINARY SQL column type, with set 'Default' in your property mappings,
    /// it will automatically use the VARBINARY data type for the underlying database column.</remarks>
    Default,

    /// <summary>
    /// Instructs the underlying database provider to preferentially use (insofar as such a representation is possible) a binary format. For compatible underlying database column types,
    /// this will instead represent the encrypted data as a byte[] column type within the underlying database. This is the recommended option as using the binary format results in a 33% lower
    ///  on disk footprint than using the equivalent Base64 representation of the data.
    /// </summary>
    Binary,

    /// <summary>
    /// Instructs the underlying database provider to preferentially use (insofar as such a representation is possible) a Base64 encoding of the encrypted data to store within the underlying database.
    /// </summary>
    Base64
}
