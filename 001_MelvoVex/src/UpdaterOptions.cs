/*
 * Turns the updater's command-line arguments into an immutable options object and checks it before
 * use. Parse never fails: missing or malformed values fall back to defaults. IsValid then rejects
 * a non-HTTP manifest or a rooted executable path, and skips the manifest check in migration mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelvoVex.Resources;

namespace MelvoVex;

public sealed class UpdaterOptions
{
    public required Uri ManifestUri { get; init; }
    public required string CurrentDirectory { get; init; }
    public required string InstallDirectory { get; init; }
    public required string ApplicationExecutable { get; init; }
    public int? ProcessId { get; init; }
    public bool Silent { get; init; }
    public string? Language { get; init; }
    public bool MigrationMode { get; init; }

    public static UpdaterOptions Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are case-insensitive, and a repeated key keeps its last value. Tokens that do not
        // start with -- and are not taken as values are ignored.
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--"))
            {
                continue;
            }

            var key = args[i][2..];
            // A key followed by another key, or by nothing, gets the value "true". For example,
            // --silent --lang de gives silent=true and lang=de.
            values[key] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
        }

        // A missing or non-absolute manifest falls back to about:blank, whose scheme fails IsValid
        // outside migration mode.
        Uri.TryCreate(values.GetValueOrDefault("manifest"), UriKind.Absolute, out var manifestUri);
        int? processId = int.TryParse(values.GetValueOrDefault("pid"), out var pid) ? pid : null;

        // Directory defaults of "." resolve against the process working directory. Silent and
        // MigrationMode are true only for the text true in any case, so a bare --silent counts.
        return new UpdaterOptions
        {
            ManifestUri = manifestUri ?? new Uri("about:blank"),
            InstallDirectory = Path.GetFullPath(values.GetValueOrDefault("install-dir") ?? "."),
            CurrentDirectory = Path.GetFullPath(values.GetValueOrDefault("current-dir") ?? "."),
            ApplicationExecutable = values.GetValueOrDefault("app-exe") ?? "Quamezo-Launcher.exe",
            ProcessId = processId,
            Silent = bool.TryParse(values.GetValueOrDefault("silent"), out var silent) && silent,
            Language = values.GetValueOrDefault("lang"),
            MigrationMode = bool.TryParse(values.GetValueOrDefault("migration"), out var mig) && mig,
        };
    }

    public bool IsValid(out string error)
    {
        if (MigrationMode)
        {
            if (Path.IsPathRooted(ApplicationExecutable))
            {
                error = Strings.AppExeMustBeRelative;
                return false;
            }

            error = string.Empty;
            return true;
        }

        if (ManifestUri.Scheme is not "https" and not "http")
        {
            error = Strings.ManifestMustBeHttp;
            return false;
        }

        if (Path.IsPathRooted(ApplicationExecutable))
        {
            error = Strings.AppExeMustBeRelative;
            return false;
        }

        error = string.Empty;
        return true;
    }
}
