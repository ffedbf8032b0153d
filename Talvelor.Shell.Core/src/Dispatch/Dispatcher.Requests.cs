using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Core.Protocol;
using Talvelor.Shell.Core.Windows;
using System.Text.Json;

namespace Talvelor.Shell.Core.Dispatch;

public sealed partial class Dispatcher
{
    /// Forwards the outcome of a task to this op's caller, on the UI thread.
    private async void Settle(Op op, Task<object?> task)
    {
        // This is async void, so every failure must be caught inside; one that escaped would have
        // no caller to catch it.
        object? value = null;
        string? error = null;
        try { value = await task; }
        catch (Exception failure)
        {
            log.Error("op failed", new Dictionary<string, object?> { ["op"] = op.Name, ["panic"] = failure.Message });
            error = $"{op.Name} failed: {failure.Message}";
        }
        // The await may resume off the UI thread, so the answer is posted back onto it.
        platform.RunOnUi(() => writer.Result(op.Id, value, error));
    }

    /// Run work off the UI thread and answer with its result. Requests
    /// that capture the screen must not block the loop.
    /// <param name="after">Ordering point another answer already depends on;
    /// the caller threads its previous one through here.</param>
    private Task Later(Op op, Func<object?> fn, Task? after = null)
    {
        // Every exception is caught, so the returned task never faults and a chained turn always
        // runs.
        void Work()
        {
            object? value = null;
            string? error = null;
            try { value = fn(); }
            catch (ShellException shellError) { error = shellError.Message; }
            catch (Exception failure)
            {
                log.Error("op failed", new Dictionary<string, object?> { ["op"] = op.Name, ["panic"] = failure.Message });
                error = $"{op.Name} failed: {failure.Message}";
            }
            platform.RunOnUi(() => writer.Result(op.Id, value, error));
        }
        if (after is not null)
            return after.ContinueWith(_ => Work(), TaskScheduler.Default);
        return Task.Run(Work);
    }

    private void PopBarOutput(PopBarOutput output)
    {
        switch (output)
        {
            case PopBarGesture gesture: Events.PopBarGesture(gesture); break;
            case PopBarDismiss dismiss: Events.PopBarDismiss(dismiss.Reason); break;
        }
    }
}
