/*
 * Settings for the embedded web server and the default hot key. The System.Text.Json attributes
 * fix the JSON property names. Each initializer is the value kept when the JSON leaves that
 * property out. HotKey supplies the defaults that HotKeySettingsService falls back to.
 */
using System.Text.Json.Serialization;

namespace Dravarel.Todo.Avalonia.Models;

public class AppSettings
{
    [JsonPropertyName("WebServer")]
    public WebServerSettings WebServer { get; set; } = new();

    [JsonPropertyName("HotKey")]
    public HotKeyDefaultSettings HotKey { get; set; } = new();
}

public class WebServerSettings
{
    [JsonPropertyName("Port")]
    public int Port { get; set; } = 5057;

    [JsonPropertyName("IsUsingStatic")]
    public bool IsUsingStatic { get; set; } = true;

    [JsonPropertyName("ConnectionString")]
    public string ConnectionString { get; set; } = "";

    /// <summary>
    /// Used both as the Kestrel listen address and as one of the CORS origins.
    /// </summary>
    [JsonPropertyName("HostUrl")]
    public string HostUrl { get; set; } = "http://localhost:5057";

    /// <summary>
    /// May list several origins separated by ';'. GetAllowedOrigins trims each one, drops a
    /// trailing '/' and adds it to the CORS policy.
    /// </summary>
    [JsonPropertyName("ForEndUrl")]
    public string ForEndUrl { get; set; } = "http://localhost:5174";
}

public class HotKeyDefaultSettings
{
    [JsonPropertyName("DefaultModifiers")]
    public string DefaultModifiers { get; set; } = "Alt";

    [JsonPropertyName("DefaultKey")]
    public string DefaultKey { get; set; } = "X";

    [JsonPropertyName("DefaultIsEnabled")]
    public bool DefaultIsEnabled { get; set; } = true;
}
