/*
 * Checks the update notice both end to end and directly on UpdateNoticeModel. A MainForm is
 * pointed at a local HttpListener through the server environment variable; it must show the
 * offered newer version, and a skip stored in the per-user choices file must keep it hidden at the
 * next start. With an injected clock, a shown ratchet reminder must stay hidden until
 * ReminderPause has passed.
 */
using System.Net;
using System.Text;
using PrinterPier.Core.Updates;

namespace PrinterPier.UI.Tests;

public class UpdateNoticeTests
{
    [Fact]
    public void TheWindowShowsANewerVersionFromRatchetAndSkippingItHoldsForTheNextStart() => Harness.OnUi(async () =>
    {
        // Real per-user choices file. It is deleted before the first window opens, and its earlier
        // bytes are put back in finally.
        var choices = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "PrinterPier", "updates.json");
        Harness.Answer((_, _) => null);
        var before = File.Exists(choices) ? File.ReadAllBytes(choices) : null;
        using var ratchet = new HttpListener();
        ratchet.Prefixes.Add("http://127.0.0.1:18765/");
        ratchet.Start();
        var asked = new List<string>();
        // Serves every request with the same JSON offering 9.9.0 and records each path and query
        // under a lock, since the loop runs on the thread pool.
        _ = Task.Run(async () =>
        {
            while (ratchet.IsListening)
            {
                var call = await ratchet.GetContextAsync();
                lock (asked) asked.Add(call.Request.Url!.PathAndQuery);
                var body = Encoding.UTF8.GetBytes("{\"latest\":\"9.9.0\",\"notes\":\"http://127.0.0.1:18765/notes\",\"ratchet\":false}");
                call.Response.OutputStream.Write(body, 0, body.Length);
                call.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable(UpdateNoticeModel.ServerVariable, "http://127.0.0.1:18765/");
        try
        {
            File.Delete(choices);
            FlowLayoutPanel updates;
            using (var window = Harness.Shown(new MainForm(false, false)))
            {
                updates = Harness.Field<FlowLayoutPanel>(window, "_updates");
                // Polls up to 200 × 50 ms = 10 s for the notice panel to appear.
                for (var i = 0; i < 200 && !updates.Visible; i++) await Task.Delay(50);
                var row = updates.Controls.Cast<Control>().Single();
                Assert.StartsWith("PrinterPier 9.9.0 is available (this is " + AppInfo.Version + ")", Harness.All<LinkLabel>(row).Single().Text);
                Harness.All<Button>(row).Single(b => b.Text == "Skip this version").PerformClick();
                Assert.False(updates.Visible);
            }
            // Exactly one check request so far, and it carries the running version.
            Assert.Equal(["/printerpier/check?version=" + AppInfo.Version], asked);

            using (var again = Harness.Shown(new MainForm(false, false)))
            {
                // Waits for the second window's check, then another 500 ms so that a late notice
                // would have time to show before the panel is asserted hidden.
                for (var i = 0; i < 200 && asked.Count < 2; i++) await Task.Delay(50);
                await Task.Delay(500);
                Assert.False(Harness.Field<FlowLayoutPanel>(again, "_updates").Visible);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(UpdateNoticeModel.ServerVariable, null);
            if (before is null) File.Delete(choices); else File.WriteAllBytes(choices, before);
        }
    });

    [Fact]
    public void RemindMeLaterHidesTheRatchetReminderForItsPause()
    {
        var now = DateTimeOffset.UtcNow;
        var choices = Path.Combine(Path.GetTempPath(), "pp-ui-tests-" + Guid.NewGuid().ToString("N"), "updates.json");
        var offered = new UpdateCheckResult(true, "1.0.0", null, null, RatchetOffered: true);
        // Records the reminder as shown at now. The later models share this file and read it back
        // with shifted clocks.
        new UpdateNoticeModel("1.0.0", choices, null, () => now).ReminderShown();
        // One minute before the pause ends, no notice is offered.
        Assert.Empty(new UpdateNoticeModel("1.0.0", choices, null, () => now + UpdateNoticeModel.ReminderPause - TimeSpan.FromMinutes(1)).NoticesFor(offered));
        // At exactly now plus ReminderPause, the ratchet notice returns, so the end of the pause
        // counts as over.
        Assert.Equal(UpdateNoticeKind.Ratchet, new UpdateNoticeModel("1.0.0", choices, null, () => now + UpdateNoticeModel.ReminderPause).NoticesFor(offered).Single().Kind);
    }
}
