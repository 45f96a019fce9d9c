/*
 * Holds an optional display name and an address for one mail sender or recipient.
 */
namespace Allevik.Framework.Emails
{
    public class EmailAddress
    {
        public string? Name { get; set; }
        public string? Address { get; set; }
    }
}
