/*
 * Round-trips encrypted columns through EF Core on an in-memory SQLite database. SecretContext
 * applies one AES provider to the attribute-marked Text and to the fluently marked Blob. The test
 * writes a row through the context and reads the raw columns with plain SQL to see ciphertext. It
 * then inserts a row by hand past the context and reads both rows back through a fresh context on
 * the same open connection.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using Allevik.Framework.EntityFrameworkCore.DataEncryption;
using Allevik.Framework.EntityFrameworkCore.DataEncryption.Attributes;
using Allevik.Framework.EntityFrameworkCore.DataEncryption.Providers;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.DataEncryption;
using Microsoft.EntityFrameworkCore.DataEncryption.Providers;
using Xunit;

namespace Allevik.Framework.Tests;

public class SecretRow
{
    public int Id { get; set; }

    [Encrypted]
    public string Text { get; set; }

    public byte[] Blob { get; set; }
}

/// <summary>
/// Takes the connection from outside so that several contexts share one in-memory database, which
/// lives only while that connection stays open.
/// </summary>
public class SecretContext : DbContext
{
    private readonly SqliteConnection _connection;
    private readonly IEncryptionProvider _provider;

    public SecretContext(SqliteConnection connection, IEncryptionProvider provider)
    {
        _connection = connection;
        _provider = provider;
    }

    public DbSet<SecretRow> Rows { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseSqlite(_connection);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Blob has no attribute, so it is marked here. Binary storage keeps its ciphertext as raw
        // bytes, whereas Text is expected back as Base64 text.
        modelBuilder.Entity<SecretRow>().Property(x => x.Blob).IsEncrypted(StorageFormat.Binary);
        modelBuilder.UseEncryption(_provider);
    }
}

public class EncryptionTests
{
    [Fact]
    public void Marked_properties_are_stored_encrypted_and_read_back_plain()
    {
        var key = AesProvider.GenerateKey(AesKeySize.AES256Bits);
        Assert.Equal(32, key.Key.Length);
        var provider = new AesProvider(key.Key, key.IV);
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var blob = Encoding.UTF8.GetBytes("binary secret of some length");
        using (var context = new SecretContext(connection, provider))
        {
            context.Database.EnsureCreated();
            context.Rows.Add(new SecretRow { Id = 1, Text = "text secret", Blob = blob });
            context.SaveChanges();
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Text, Blob FROM Rows WHERE Id = $id";
            command.Parameters.AddWithValue("$id", 1);
            using var reader = command.ExecuteReader();
            Assert.True(reader.Read());
            // The same key and IV give the same ciphertext, so the stored Text can be compared
            // with a fresh encryption of the plain value.
            Assert.Equal(Convert.ToBase64String(provider.Encrypt(Encoding.UTF8.GetBytes("text secret"))), reader.GetString(0));
            Assert.NotEqual(blob, (byte[])reader["Blob"]);
        }

        using (var command = connection.CreateCommand())
        {
            // Row 2 skips the context, so its Text is stored plain. Reading it back unchanged
            // shows that values which were never encrypted are still accepted on read.
            command.CommandText = "INSERT INTO Rows (Id, Text, Blob) VALUES ($id, $text, NULL)";
            command.Parameters.AddWithValue("$id", 2);
            command.Parameters.AddWithValue("$text", "written before encryption");
            command.ExecuteNonQuery();
        }

        using (var context = new SecretContext(connection, provider))
        {
            var row = context.Rows.Single(x => x.Id == 1);
            Assert.Equal("text secret", row.Text);
            Assert.Equal(blob, row.Blob);
            Assert.Equal("written before encryption", context.Rows.Single(x => x.Id == 2).Text);
        }

        Assert.Null(provider.Encrypt(null));
        Assert.Null(provider.Decrypt(null));
    }
}
