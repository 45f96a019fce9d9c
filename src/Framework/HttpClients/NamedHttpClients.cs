namespace Allevik.Framework.HttpClients;

/// <summary>
/// Names of the HttpClients the framework registers with IHttpClientFactory.
/// </summary>
public static class NamedHttpClients
{
    /// <summary>
    /// The client RestClient sends through.
    /// </summary>
    public const string Default = "allevik_default";
}
