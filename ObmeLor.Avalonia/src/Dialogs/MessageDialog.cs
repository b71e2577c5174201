/*
 * Exposes message prompts as static calls that forward to MessageDialogViewModel, adding
 * error-text formatting on the way. ErrorIfFail attaches to a task so that, if the task faults,
 * the exception is logged and then shown in an error dialog.
 */
using System;
using System.Threading.Tasks;
using ObmeLor.Avalonia.Platform;

namespace ObmeLor.Avalonia.Dialogs
{    
    public static class MessageDialog {
        public static async Task ShowMessage(string message)
        {
            await MessageDialogViewModel.ShowMessage(message);
        }
        
        public static async Task ShowError(Exception e, string message = null)
        {
            // Without a message, this shows "Error: " plus the exception text; with one, it shows
            // the message, a line break, then "Error:" and the exception text.
            await MessageDialogViewModel.ShowMessage(message == null ? ("Error: " + e.Message) : (message + "\nError:" + e.Message));
        }

        public static async Task<bool> ShowOkCancel(string message)
        {
            return await MessageDialogViewModel.ShowOkCancel(message);
        }
        
        public static async Task<bool> ShowYesNo(string message)
        {
            return await MessageDialogViewModel.ShowYesNo(message);
        }

        public static async Task<bool> ShowYesCancel(string message)
        {
            return await MessageDialogViewModel.ShowYesCancel(message);
        }

        public static async Task<MessageDialogResult> ShowYesNoCancel(string message)
        {
            return await MessageDialogViewModel.ShowYesNoCancel(message);
        }

        public static Task ErrorIfFail(this Task task, bool shouldLog = true, string message = null)
        {
            // FromCurrentSynchronizationContext requires the caller's thread to have a
            // synchronization context, as the UI thread does, so the dialog opens there.
            return task.ContinueWith(async t =>
            {
                // A faulted task's Exception is an AggregateException; its inner exception carries
                // the message the user sees, while the whole aggregate is logged.
                if (t.Exception is { InnerException: { } })
                {
                    PlatformTools.Logger.LogExceptionMessage(t.Exception, ""); 
                    await MessageDialog.ShowError(t.Exception.InnerException, message);
                }
                else if (t.Exception != null)
                {
                    PlatformTools.Logger.LogExceptionMessage(t.Exception, ""); 
                    await MessageDialog.ShowError(t.Exception, message);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
