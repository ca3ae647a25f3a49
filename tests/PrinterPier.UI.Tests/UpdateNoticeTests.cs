using System.Net;
using System.Text;
using PrinterPier.Core.Updates;

namespace PrinterPier.UI.Tests;

public class UpdateNoticeTests
{
    private static readonly string ChoicesFile = Path.Combine(Path.GetTempPath(), "pp-ui-tests-" + Guid.NewGuid().ToString("N"), "updates.json");
    private static readonly UpdateCheckResult Newer = new(true, "2.0.0", "http://127.0.0.1/notes", "http://127.0.0.1/download", RatchetOffered: true);

    [Fact]
    public void NoticesForFollowTheUsersChoices()
    {
        var now = DateTimeOffset.UtcNow;
        var model = new UpdateNoticeModel("1.0.0", ChoicesFile, null, () => now);
        Assert.Empty(model.NoticesFor(UpdateCheckResult.Failed));
        Assert.Empty(model.NoticesFor(Newer with { LatestVersion = "1.0.0", RatchetOffered = false }));
        var notices = model.NoticesFor(Newer);
        Assert.Equal([UpdateNoticeKind.NewVersion, UpdateNoticeKind.Ratchet], notices.Select(n => n.Kind));
        Assert.Equal("http://127.0.0.1/download", UpdateNoticeModel.LinksIn(notices[0].Text).Single().Url);
        model.SkipVersion(notices[0]);
        model.ReminderShown();
        // Skipping holds for good, also for a later start; the reminder waits its pause out.
        var later = new UpdateNoticeModel("1.0.0", ChoicesFile, null, () => now + UpdateNoticeModel.ReminderPause);
        Assert.Equal([UpdateNoticeKind.Ratchet], later.NoticesFor(Newer).Select(n => n.Kind));
        Assert.Single(later.NoticesFor(Newer with { LatestVersion = "2.1.0", RatchetOffered = false }));
        later.DontShowReminderAgain();
        later.SetMessages(true, saveNow: true);
        Assert.Empty(later.NoticesFor(Newer));
        later.SetMessages(false, saveNow: true);
        Assert.Empty(later.NoticesFor(Newer with { LatestVersion = "3.0.0" }));
    }

    [Fact]
    public async Task CheckAsksRatchetWithTheVersionOnly()
    {
        using var ratchet = new HttpListener();
        ratchet.Prefixes.Add("http://127.0.0.1:18765/");
        ratchet.Start();
        var served = Task.Run(async () =>
        {
            var call = await ratchet.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("{\"latest\":\"9.9.0\",\"notes\":\"http://127.0.0.1:18765/notes\",\"ratchet\":false}");
            call.Response.OutputStream.Write(body, 0, body.Length);
            call.Response.Close();
            return call.Request.Url!.PathAndQuery;
        });
        var model = new UpdateNoticeModel("1.2.3", ChoicesFile + ".check", new Uri("http://127.0.0.1:18765/"));
        var result = await model.CheckAsync();
        Assert.Equal("/printerpier/check?version=1.2.3", await served);
        Assert.Equal(new UpdateCheckResult(true, "9.9.0", "http://127.0.0.1:18765/notes"), result);
        Assert.Equal(UpdateCheckResult.Failed, await new UpdateNoticeModel("1.2.3", ChoicesFile, new Uri("http://127.0.0.1:1/")).CheckAsync());
    }
}
