/*
 * Runs work on a thread-pool thread while a message popup shows the given text. A continuation on
 * the caller's context closes the popup when the work ends, whether it succeeded or failed, and
 * that close lets the awaited Display return.
 */
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Dialogs;

public static class ProgressDialog
{
    public static async Task Execute(string message, Action work)
    {
        MessageDialogViewModel window = MessageDialogBuilder.Message(new MessageDialogViewModel(), message);
        Task workTask = Task.Run(() => work());
        // FromCurrentSynchronizationContext throws if the caller has no synchronization context,
        // so Execute must start on the UI thread.
        _ = workTask.ContinueWith(_ => { window.Close(MessageDialogResult.None); }, TaskScheduler.FromCurrentSynchronizationContext());
        await window.Display();
        // Rethrows any exception from work after the popup has closed.
        await workTask;
    }
    
    public static async Task<TResult> Execute<TResult>(string message, Func<TResult> work)
    {
        MessageDialogViewModel window = MessageDialogBuilder.Message(new MessageDialogViewModel(), message);

        // This continuation runs on the captured UI context, and reading Result
        // rethrows any exception from work.
        Task<TResult> task =
            Task.Run(() => work())
                .ContinueWith(
                    task =>
                    {
                        window.Close(MessageDialogResult.None);
                        return task.Result;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
        await window.Display();
        return task.Result;
    }
}
