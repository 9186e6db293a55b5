using System.Net.Http;

namespace Ixsavik.Shared;

/// <summary>
/// Shared HTTP resources.
/// </summary>
public static class HttpUtilities
{
    /// <summary>
    /// The one <see cref="HttpClient"/> of the program, created once and shared by all its requests.
    /// </summary>
    public static HttpClient Client { get; } = new();
}
