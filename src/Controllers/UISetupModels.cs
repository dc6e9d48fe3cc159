/*
 * Camel-cased JSON models used when setting up authentication and adding a server from the UI.
 */
using Newtonsoft.Json;

namespace uSync.Publisher.Controllers;

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class AuthKeySetupView
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? AppId { get; set; }
    public string? AppKey { get; set; }
    /// <summary>
    /// True only when all four fields hold non-whitespace text; a single null, empty or blank field
    /// fails the whole check.
    /// </summary>
    public bool IsValid()
        => !string.IsNullOrWhiteSpace(Username)
        && !string.IsNullOrWhiteSpace(Password)
        && !string.IsNullOrWhiteSpace(AppId)
        && !string.IsNullOrWhiteSpace(AppKey);
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class AuthSetupResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class ServerSetupRequest
{
    public string? Server { get; set; }
    public string? Url { get; set; }

    public string? Username { get; set; }
    public string? Password { get; set; }
}
