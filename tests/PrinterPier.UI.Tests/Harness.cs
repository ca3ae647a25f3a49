using System.Drawing;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterPier.UI.Tests;

/// <summary>What the tests share: a UI thread, a service answering on the pipe, a status as the service writes it.</summary>
internal static class Harness
{
    private static Func<string, JsonElement?, object?> _answer = (_, _) => null;

    /// <summary>One pipe server for the whole run, started on first use; each test sets how it answers.</summary>
    private static readonly Task Server = Task.Run(ServeAsync);

    public static void Answer(Func<string, JsonElement?, object?> answer)
    {
        _answer = answer;
        _ = Server;
    }

    private static async Task ServeAsync()
    {
        // The next instance listens before the answered one closes, so a tab's second call made meanwhile is not dropped.
        Func<NamedPipeServerStream> listen = () => new(Paths.PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        for (var next = listen(); ; )
        {
            using var pipe = next;
            await pipe.WaitForConnectionAsync();
            next = listen();
            var reader = new StreamReader(pipe, new UTF8Encoding(false));
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var request = JsonSerializer.Deserialize<ControlRequest>((await reader.ReadLineAsync())!, ControlJson.Options)!;
            ControlResponse response;
            try
            {
                var data = _answer(request.Op, request.Args);
                response = new() { Ok = true, Data = data is null ? null : JsonSerializer.SerializeToElement(data, data.GetType(), ControlJson.Options) };
            }
            catch (ControlException ex) { response = new() { Ok = false, Error = ex.Message }; }
            await writer.WriteLineAsync(JsonSerializer.Serialize(response, ControlJson.Options));
        }
    }

    /// <summary>One thread with a WinForms message loop for the whole run, as the window has.</summary>
    private static readonly SynchronizationContext UiThread = StartUi();

    private static SynchronizationContext StartUi()
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    }

    /// <summary>Runs the body on the UI thread and waits for it.</summary>
    public static void OnUi(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        UiThread.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), "the UI thread did not finish");
    }

    /// <summary>A context fed a status from a running service, with the given printers.</summary>
    public static UiContext Context(params PrinterStatusLine[] printers)
    {
        var ctx = new UiContext(false);
        ctx.SetStatus(new ServiceStatus { HeartbeatUtc = DateTimeOffset.UtcNow, Version = "1.0.0", PlanName = "Free", MaxPrinters = 3, Printers = [.. printers] });
        return ctx;
    }

    /// <summary>Shows the control in a window of its own, so it has handles and clicks work.</summary>
    public static T Shown<T>(T control) where T : Control
    {
        var form = control as Form ?? new Form { Size = new Size(1100, 700), Controls = { control } };
        form.Show();
        return control;
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Array.Empty<T>()).Concat(All<T>(c)));

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;

    public static Task Save(DialogBase dialog) =>
        (Task<bool>)typeof(DialogBase).GetMethod("SaveAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(dialog, null)!;

    public static string Message(DialogBase dialog) =>
        ((Label)typeof(DialogBase).GetProperty("MessageLabel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(dialog)!).Text;
}
