using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using System.Text.Json;
using System.Windows.Forms;

namespace PrinterPier.UI;

/// <summary>
/// The one object the window and every tab share: the link to the service, the latest
/// snapshot, the plan, the user's settings, and the place a tab reports back to.
///
/// A tab never talks to the service itself and never shows its own error box for a
/// normal failure; it calls through here so a missing service, a refused change, and
/// a programming error each land in one consistent place, and so every call keeps the
/// window responsive.
/// </summary>
internal sealed class UiContext
{
    /// <summary>Shows a line of feedback in the footer of the window.</summary>
    public event Action<string>? Message;

    /// <summary>The one line a user is shown when the service will not answer. Worded so
    /// a non-technical user knows what to do, and so the same sentence is not repeated by
    /// every tab that hits the wall.</summary>
    public const string ServiceProblemText =
        "The PrinterPier service did not answer (it may be restarting or stopped). Wait a "
        + "few seconds and try again; if it keeps happening, start the \"PrinterPier\" "
        + "service in Windows Services.";

    public ControlClient Client { get; } = new();

    public UiContext(bool editMode)
    {
        EditMode = editMode;
        // Checked once here and never again, so rights gained or lost later are not seen until the
        // window is reopened.
        CanEdit = Elevation.IsAdministrator();
        // Until the first snapshot arrives, the plan comes from the licence on this machine.
        Plan = SafeCurrentPlan();
    }

    /// <summary>True in the window started with --edit (the administrator window).</summary>
    public bool EditMode { get; }

    /// <summary>True when this process runs with administrator rights (checked once, at start).</summary>
    public bool CanEdit { get; }

    public ServiceStatus? Status { get; private set; }
    public bool ServiceAlive { get; private set; }

    /// <summary>The features this machine is allowed. The service's word when it is
    /// running, falling back to what the licence on this machine gives; never a guess.</summary>
    public Plan Plan { get; private set; }

    public Settings? Settings { get; private set; }

    /// <summary>True when a change can be sent: this process has administrator rights
    /// and the service is running to accept it.</summary>
    public bool CanChange => CanEdit && ServiceAlive;

    /// <summary>Raised after a fresh snapshot is applied.</summary>
    public event Action? StateChanged;

    /// <summary>Switches the window to one of its tabs by name.</summary>
    public Action<string>? ShowTab { get; set; }

    public void SetStatus(ServiceStatus? status)
    {
        Status = status;
        // Set before the plan below, which trusts the snapshot's plan only when the service counts
        // as alive at this moment.
        ServiceAlive = StatusFile.IsServiceAlive(status, DateTimeOffset.UtcNow);
        // A null snapshot, or one from a service that is not alive, falls back to the local
        // licence.
        Plan = status is not null && ServiceAlive
            ? new Plan(status.PlanName, status.MaxPrinters, status.ChatAlerts, status.MonthlyReport)
            : SafeCurrentPlan();
        // Raised only after Status, ServiceAlive and Plan are all updated, so handlers never see
        // them out of step.
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Re-reads what this machine is allowed from the licence the user has entered, for
    /// the header and the tabs' plan notes while the service is not running.
    /// A no-op once the service is up: its own word is the right one then and the next
    /// snapshot already carries it.
    /// </summary>
    public void RefreshPlan()
    {
        if (ServiceAlive)
            return;
        Plan = SafeCurrentPlan();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// The plan this machine is allowed, never a throw into the caller. A plan that cannot
    /// be read leaves the window Free-sized.
    /// </summary>
    private static Plan SafeCurrentPlan()
    {
        try
        {
            return PlanPolicy.Current();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "The plan could not be read");
            // Free with 3 printers, no chat alerts and no monthly report, in the same order the
            // snapshot's fields are passed above.
            return new Plan("Free", 3, false, false);
        }
    }

    /// <summary>
    /// With no subscriber the text is dropped.
    /// </summary>
    public void Say(string text) => Message?.Invoke(text);

    /// <summary>
    /// The user's settings: from the service when it answers, otherwise from the settings
    /// file on this machine. The result is kept in <see cref="Settings"/>.
    /// </summary>
    public async Task<Settings> GetSettingsAsync(CancellationToken ct = default)
    {
        // Through the service when it is running, so it is the one that is used.
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so Settings is set there.
            Settings? s = await Client.CallAsync<Settings>("settings.get", ct: ct).ConfigureAwait(true);
            // A null answer is not kept and falls through to the local file.
            if (s is not null) { Settings = s; return s; }
        }
        // Deliberately not logged as a failure: "the service answered and said no" is the
        // normal outcome when an endpoint has nothing to send.
        catch (ControlException) { }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        // The service can vanish (stopping, restarting, the pipe busy) between the check
        // that decided to ask it and the ask itself. That falls back to what this machine
        // already has, with a short warning rather than a full error in the log.
        catch (Exception ex) when (IsServiceProblem(ex))
        {
            LogFailure(ex, "settings.get");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "settings.get failed");
        }

        // The file is read on a worker thread to keep the window responsive, then resumes on the
        // UI thread to store it.
        Settings = await Task.Run(() => SettingsStore.Load()).ConfigureAwait(true);
        return Settings;
    }

    /// <summary>
    /// Runs a change with a busy/done/error pattern and pins the result to the UI
    /// thread for the caller.
    /// </summary>
    public async Task<bool> RunAsync(Control owner, Func<Task> work, string? busy = null, string? done = null)
    {
        var (ok, problem) = await TryAsync(work, busy, done).ConfigureAwait(true);
        // A cancellation returns no problem text, so it shows no box.
        if (!ok && problem is not null)
            ShowWarning(owner, problem);
        return ok;
    }

    /// <summary>
    /// Runs a change without any UI decision: says what it is doing, says the result,
    /// and turns "the service said no" and "something went wrong" into one plain
    /// sentence. Returns the change's success and the message when it failed; a
    /// cancellation is neither and returns false with no message.
    /// </summary>
    public async Task<(bool Ok, string? Problem)> TryAsync(
        Func<Task> work, string? busy = null, string? done = null)
    {
        try
        {
            if (busy is not null)
                Say(busy);
            // Busy is said before the work starts; done is said only when it finishes without
            // throwing.
            await work().ConfigureAwait(true);
            if (done is not null)
                Say(done);
            return (true, null);
        }
        catch (ControlException ex)
        {
            // The service answered and said it cannot, or not without administrator
            // rights. What the user sees is the service's own wording.
            Serilog.Log.Information("A request was refused ({NeedsAdmin})", ex.NeedsAdmin);
            Say(ex.Message);
            // The footer and the returned problem carry the same text.
            return (false, ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation ends up here, whichever token caused it.
            return (false, null);
        }
        catch (Exception ex) when (IsServiceProblem(ex))
        {
            // The service stopped answering part way through (most often it restarted for an
            // update, which is by design a short wait), or this machine has no profile folder
            // to keep its settings in.
            LogFailure(ex, "UI action");
            // One fixed sentence is used instead of the exception's own text, whatever kind of
            // service problem it was.
            Say(ServiceProblemText);
            return (false, ServiceProblemText);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "UI action failed");
            // Only the exception's type name reaches the user; the full stack goes to the log
            // above.
            string problem =
                "Something went wrong and was reported to SOLMEVIO: " + ex.GetType().Name
                + ". Try again; if it keeps happening, restart this window.";
            Say(problem);
            return (false, problem);
        }
    }

    /// <summary>
    /// The kinds of failure that happen while PrinterPier's own service is restarting,
    /// stopping, or keeping a profile folder for this machine's settings. Anything else
    /// (a genuine bug in the UI) is worth its full stack in the log.
    /// </summary>
    public static bool IsServiceProblem(Exception ex) =>
        ex is ControlException or IOException or JsonException
        or UnauthorizedAccessException or ObjectDisposedException;

    /// <summary>
    /// Writes a failure of the kind that means the service is busy or has just restarted,
    /// or that this machine has no settings folder for a user, as a short warning rather
    /// than as a full error with its stack.
    /// </summary>
    public static void LogFailure(Exception ex, string what)
    {
        if (IsServiceProblem(ex))
        {
            // Only the type name is logged, with no stack.
            Serilog.Log.Warning("{What} failed: {Kind}", what, ex.GetType().Name);
            return;
        }

        // Any other exception keeps its full stack.
        Serilog.Log.Error(ex, "{What} failed", what);
    }

    public static void ShowWarning(Control owner, string text)
    {
        // A box is not shown for a control that has already closed; the footer has already
        // received the text through TryAsync.
        if (owner is not null && owner.IsDisposed)
            return;
        MessageBox.Show(
            owner,
            text,
            "PrinterPier",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    public static void ShowInfo(Control owner, string text)
    {
        if (owner is not null && owner.IsDisposed)
            return;
        MessageBox.Show(
            owner,
            text,
            "PrinterPier",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    public static bool Confirm(Control owner, string text) =>
        MessageBox.Show(
            owner,
            text,
            "PrinterPier",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes;
}
