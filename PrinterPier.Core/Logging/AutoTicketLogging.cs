using System.Reflection;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace PrinterPier.Core.Logging;

/// <summary>
/// Crash reporting to auto.ticket, added whenever the build holds a valid ingest key.
/// </summary>
/// <remarks>
/// <para>
/// Only error-level events go to auto.ticket, through the project's per-project
/// ingest key. Lower levels are not sent by this sink.
/// </para>
/// <para>
/// <see cref="AutoTicketSinkOptions.IncludeProperties"/> is <c>false</c>, so the
/// event's properties are not sent.
/// </para>
/// </remarks>
public static class AutoTicketLogging
{
    /// <summary>
    /// Environment variable name reserved for a key override.
    /// </summary>
    public const string KeyEnvironmentVariable = "PRINTERPIER_AUTOTICKET_KEY";

    /// <summary>
    /// Assembly metadata name carrying the embedded per-project ingest key.
    /// </summary>
    public const string KeyMetadataName = "AutoTicketIngestKey";

    /// <summary>
    /// Environment name sent with every report.
    /// </summary>
    public const string EnvironmentName = "customer";

    /// <summary>
    /// Normalize accepts only keys that start with this prefix (case-sensitive) and have at least
    /// one character after it.
    /// </summary>
    internal const string KeyPrefix = "at_";

    /// <summary>
    /// Adds the auto.ticket sink when a valid key is available, silently doing
    /// nothing otherwise.
    /// </summary>
    /// <remarks>
    /// Resolution order: the override from <see cref="TestKeyOverride"/>, then the key
    /// embedded in the assembly at build time. A placeholder or malformed key means the
    /// sink is simply not added - a build that was never configured must never fail.
    /// </remarks>
    public static LoggerConfiguration AddAutoTicket(this LoggerConfiguration configuration, string appName, string appVersion)
    {
        // Reading the embedded key and the override happens before the inner overload's own try,
        // so a failure there is caught here instead.
        try
        {
            // The override goes in as the environment key, so it wins over the embedded key in
            // ResolveKey.
            AddAutoTicket(configuration, appName, appVersion, EmbeddedKey(), TestKeyOverride(), extraOptions: null, out _);
        }
        catch (Exception ex)
        {
            // The logging setup path must never take the host down.
            WriteSetupFailure(ex);
        }

        return configuration;
    }

    /// <summary>
    /// Adds the sink with explicit keys. Seam for tests - nothing here reads the
    /// environment or the assembly.
    /// </summary>
    /// <param name="environmentKey">The override tier.</param>
    /// <param name="added">Whether the sink was actually wired.</param>
    public static LoggerConfiguration AddAutoTicket(
        LoggerConfiguration configuration,
        string appName,
        string appVersion,
        string? embeddedKey,
        string? environmentKey,
        Action<AutoTicketSinkOptions>? extraOptions,
        out bool added)
    {
        // Stays false unless the sink is actually wired, including when no key resolves.
        added = false;

        try
        {
            var key = ResolveKey(embeddedKey, environmentKey);
            // Neither key passed Normalize: no sink is added, and normal logging still works.
            if (key is null)
            {
                return configuration;
            }

            // With the minimum level at Error, only Error and Fatal events reach this sink.
            configuration.WriteTo.AutoTicket(
                key: key,
                configure: options =>
                {
                    options.AppName = appName;
                    options.AppVersion = appVersion;
                    options.Environment = EnvironmentName;

                    // Privacy: the event's properties are not sent.
                    options.IncludeProperties = false;

                    // Runs last, so it can overwrite any option set above, including
                    // IncludeProperties.
                    extraOptions?.Invoke(options);
                },
                restrictedToMinimumLevel: LogEventLevel.Error);

            added = true;
        }
        catch (Exception ex)
        {
            added = false;
            WriteSetupFailure(ex);
        }

        return configuration;
    }

    /// <summary>
    /// The key override. Always null in this build, so the default path of
    /// <see cref="AddAutoTicket(LoggerConfiguration, string, string)"/> never
    /// consults the environment.
    /// </summary>
    public static string? TestKeyOverride()
    {
        return null;
    }

    /// <summary>
    /// Resolves the active key: a valid override wins, then the embedded key,
    /// then nothing.
    /// </summary>
    public static string? ResolveKey(string? embeddedKey, string? environmentKey)
        => Normalize(environmentKey) ?? Normalize(embeddedKey);

    /// <summary>
    /// Trims and validates a key, returning null for anything that is not a
    /// bearer-token-shaped project key. Placeholders (<c>__SET_ME__</c>) and
    /// human-readable names (<c>SOLMEVIO-AUTOTICKET-…</c>) fail the shape test.
    /// </summary>
    public static string? Normalize(string? key)
    {
        var trimmed = key?.Trim();
        // Examples: "  at_x  " gives "at_x"; "at_" gives null because nothing follows the prefix;
        // "AT_x" gives null under the ordinal comparison.
        return trimmed is not null && trimmed.Length > KeyPrefix.Length && trimmed.StartsWith(KeyPrefix, StringComparison.Ordinal)
            ? trimmed
            : null;
    }

    /// <summary>
    /// The running version, used as the report's app version.
    /// </summary>
    public static string CurrentVersion()
    {
        return Assembly.GetEntryAssembly()?.GetName().Version is { } version
            ? version.ToString(3)
            : "0.0.0";
    }

    /// <summary>
    /// Reads the per-project ingest key embedded by the build.
    /// </summary>
    public static string? EmbeddedKey()
    {
        // Reads this class's own assembly, not the entry assembly; the first attribute whose key
        // matches exactly wins.
        var metadata = typeof(AutoTicketLogging).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, KeyMetadataName, StringComparison.Ordinal));

        return metadata?.Value;
    }

    /// <summary>
    /// Keeps a bad key from producing an unhandled crash report about itself.
    /// <see cref="SelfLog"/> writes only when the host has enabled it.
    /// </summary>
    private static void WriteSetupFailure(Exception ex)
    {
        try
        {
            // Only the exception type name is written, never its message.
            SelfLog.WriteLine("PrinterPier: AutoTicket error reports are off ({0})", ex.GetType().Name);
        }
        catch
        {
            // Nothing left to do.
        }
    }
}
