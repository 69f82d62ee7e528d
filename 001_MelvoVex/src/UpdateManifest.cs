/*
 * Defines the shapes for the update manifest JSON and for the progress reports passed to the UI.
 */
using System.Text.Json.Serialization;

namespace MelvoVex;

public sealed class UpdateManifest
{
    /// <summary>
    /// System.Text.Json rejects a manifest that lacks any required field.
    /// </summary>
    [JsonPropertyName("version")] public required string Version { get; init; }
    [JsonPropertyName("url")] public required string Url { get; init; }
    [JsonPropertyName("sha256")] public required string Sha256 { get; init; }
    [JsonPropertyName("mandatory")] public bool Mandatory { get; init; }
    [JsonPropertyName("releaseNotes")] public string? ReleaseNotes { get; init; }
}

public readonly record struct UpdateProgress(string Message, double Percent);
