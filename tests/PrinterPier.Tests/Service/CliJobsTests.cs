/*
 * Runs the command-line entry point in-process against a harness that owns the default pipe and
 * data folder, checking exit codes and printed text. Status, help, settings, profile and printer
 * commands go over the pipe to the running engine. The files the engine saved are then read back
 * directly to confirm the change. The last test holds eight pipe clients open at once and checks
 * that a later command still gets an answer.
 */
using System.Text.Json;
using PrinterPier.Core.Config;
using PrinterPier.Core.Engine;
using static PrinterPier.Tests.ServiceHarness;

namespace PrinterPier.Tests.Service;

/// <summary>The command line against the running service, as a root prompt uses it.</summary>
[Collection("service")]
public sealed class CliJobsTests
{
    [Fact]
    public async Task Status_says_running_on_the_free_plan_then_not_running_after_stop()
    {
        // This is not an await using declaration because the test disposes the service midway to
        // stop it.
        var service = new ServiceHarness();
        var (code, output) = await Cli("status");
        Assert.Equal(0, code);
        Assert.Contains("Service: running (version 9.9.9", output);
        Assert.Contains("Plan: Free, up to 3 printers", output);

        // The status is kept before disposal, because disposing deletes the whole data folder.
        var status = StatusFile.Read()!;
        await service.DisposeAsync();
        // A heartbeat one minute old, written into a recreated folder, makes status report the
        // service as not running.
        status.HeartbeatUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
        Directory.CreateDirectory(DataFolders.Default.Root);
        File.WriteAllText(DataFolders.Default.StatusFile, JsonSerializer.Serialize(status));
        (code, output) = await Cli("status");
        Assert.Equal(1, code);
        Assert.Contains("NOT running", output);
    }

    [Fact]
    public async Task Version_help_and_unknown_commands()
    {
        Assert.Equal(0, (await Cli("--version")).Code);
        var (code, output) = await Cli("-h");
        Assert.Equal(0, code);
        Assert.Contains("printerpier-svc.exe status", output);
        // IsCommand rejects a word it does not know.
        Assert.False(PrinterPier.Svc.Cli.IsCommand(["frobnicate"]));
        (code, output) = await Cli("printer");
        // A group name without a subcommand fails and prints the command list.
        Assert.Equal(1, code);
        Assert.Contains("Commands", output);
    }

    [Fact]
    public async Task Settings_set_saves_through_the_service_and_refuses_bad_keys_and_values()
    {
        await using var service = new ServiceHarness();
        // Hyphenated setting keys map onto settings properties, for example toner-percent onto
        // TonerLowPercent, as the reload below shows.
        Assert.Equal((0, "Saved.\n"), Normalize(await Cli("settings", "set", "toner-percent", "15")));
        Assert.Equal(0, (await Cli("settings", "set", "report-title", "Pages")).Code);
        // Loading the file directly shows the change reached the disk, not only the engine.
        var saved = SettingsStore.Load(out _, DataFolders.Default.SettingsFile);
        Assert.Equal((15, "Pages"), (saved.TonerLowPercent, saved.ReportTitle));

        var (code, output) = await Cli("settings", "set", "colour", "1");
        Assert.Equal((1, "Refused: Unknown setting.\n"), Normalize((code, output)));
        (code, output) = await Cli("settings", "set", "report-hour", "24");
        Assert.Equal(1, code);
        // 24 is one past the allowed range of 0 to 23.
        Assert.Contains("The report hour must be between 0 and 23.", output);
    }

    [Fact]
    public async Task Profiles_keep_their_secrets_encrypted_and_refuse_missing_or_short_ones()
    {
        await using var service = new ServiceHarness();
        // Each secret is one line of input: one line for a v2c community, and two for v3, auth
        // then privacy.
        Assert.Equal(0, (await CliWithInput("s3cr3t-community\n", "profile", "set", "lab", "v2c")).Code);
        Assert.Equal(0, (await CliWithInput("authpass1\nprivpass1\n", "profile", "set", "lab3", "v3", "labuser", "sha256", "aes128")).Code);
        var (_, list) = await Cli("profile", "list");
        Assert.Contains("lab: V2c; secret saved", list);
        Assert.Contains("lab3: V3 user labuser auth SHA256 priv AES128; secret saved", list);
        // Neither secret may appear in readable form in the credential file.
        var onDisk = File.ReadAllText(DataFolders.Default.CredentialFile);
        Assert.DoesNotContain("s3cr3t", onDisk);
        Assert.DoesNotContain("authpass1", onDisk);

        // With empty input the CLI asks for the community string and fails. The v3 attempt after
        // it fails because five characters are under the minimum of 8.
        var (code, output) = await CliWithInput("", "profile", "set", "empty", "v2c");
        Assert.Equal(1, code);
        Assert.Contains("Enter the community string", output);
        (code, output) = await CliWithInput("short\nshort\n", "profile", "set", "weak", "v3", "u", "sha1", "des");
        Assert.Equal(1, code);
        Assert.Contains("at least 8 characters", output);
    }

    [Fact]
    public async Task Printers_are_added_listed_and_removed_and_a_fourth_is_over_the_free_plan()
    {
        await using var service = new ServiceHarness();
        await CliWithInput("public\n", "profile", "set", "lab", "v2c");
        // All four adds succeed. The free plan's limit of 3 shows up only in the status and its
        // problems.
        for (var i = 1; i <= 4; i++) Assert.Equal(0, (await Cli("printer", "add", $"127.0.9.{i}", "lab", $"P{i}")).Code);
        var (_, list) = await Cli("printer", "list");
        Assert.Contains("127.0.9.1  P1  profile lab  on", list);

        // The harness engine ticks every 200 ms, so this wait lets it rebuild the status first.
        await Task.Delay(500);
        var (_, status) = await Cli("status");
        Assert.Contains("Not watched (over your plan)", status);
        Assert.Contains(service.Engine.BuildStatus().Problems, p => p.Contains('3'));

        Assert.Equal(0, (await Cli("printer", "remove", "127.0.9.4")).Code);
        // A second removal of the same address finds nothing and fails with code 1.
        Assert.Equal((1, "No printer with that address.\n"), Normalize(await Cli("printer", "remove", "127.0.9.4")));
        var (code, output) = await Cli("printer", "add", "127.0.9.5", "nosuchprofile");
        Assert.Equal(1, code);
        Assert.Contains("does not exist", output);
    }

    [Fact]
    public async Task The_pipe_answers_again_after_more_clients_than_it_has_instances()
    {
        await using var service = new ServiceHarness();
        var held = new List<System.IO.Pipes.NamedPipeClientStream>();
        // Eight clients connect and stay open. The delays give the server time to see them arrive
        // and then see them close.
        for (var i = 0; i < 8; i++)
        {
            held.Add(new(".", Paths.PipeName, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous));
            await held[^1].ConnectAsync(3000);
        }
        await Task.Delay(500);
        held.ForEach(p => p.Dispose());
        await Task.Delay(1500);
        Assert.Equal(0, (await Cli("profile", "list")).Code);
    }

    /// <summary>
    /// Turning CRLF into LF lets exact comparisons hold wherever the writer uses CRLF line ends.
    /// </summary>
    private static (int, string) Normalize((int Code, string Output) r) => (r.Code, r.Output.Replace("\r\n", "\n"));
}
