/*
 * Builds and drives a message dialog: a message string plus an ordered list of buttons, each
 * carrying its own action and left/right placement. Fluent Add methods append buttons and return
 * the same instance for chaining. The static New and Show helpers assemble common button sets and
 * pass them to MessageDialogBuilder.Display, which yields a MessageDialogResult. Some Show helpers
 * map that result to a bool, counting a single answer as confirmation. A button press runs the
 * generated ButtonClick command, which calls the button's Action with this view model, and the
 * built-in actions close it with a fixed result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Dialogs
{
    public partial class MessageDialogViewModel : BasePopupViewModel<MessageDialogResult>
    {
        /// <summary>
        /// The toolkit generator turns this field into an observable Message property; the
        /// constructor sets it to an empty string so it starts non-null.
        /// </summary>
        [ObservableProperty] string _message;

        /// <summary>
        /// Re-filtered from Buttons on each read, keeping the order in which buttons were added.
        /// </summary>
        public IEnumerable<MessageDialogButton> LeftButtons => Buttons.Where(x => x.Position == MessageDialogButtonPosition.Left);
        public IEnumerable<MessageDialogButton> RightButtons => Buttons.Where(x => x.Position == MessageDialogButtonPosition.Right);

        /// <summary>
        /// Holds buttons in the order added and does not reject duplicates; every built-in Add
        /// helper places its button on the right.
        /// </summary>
        public ObservableCollection<MessageDialogButton> Buttons { get; private set; } = new ObservableCollection<MessageDialogButton>();

        public MessageDialogViewModel()
        {
            Message = "";
       }
        

        /// <summary>
        /// Generates ButtonClickCommand; the pressed button's Action receives this view model and
        /// the button itself, so the button decides what happens, for example the built-in handlers
        /// close the dialog with a fixed result.
        /// </summary>
        [RelayCommand]
        void ButtonClick(MessageDialogButton button)
        {
            button.Action(this, button);
        }

        /// <summary>
        /// Appends a caller-defined button at whatever position it carries and returns this for
        /// chaining.
        /// </summary>
        public MessageDialogViewModel AddButton(MessageDialogButton button)
        {
            Buttons.Add(button);
            return this;
        }

        public MessageDialogViewModel AddOkButton(string content = "OK")
        {
            Buttons.Add(new MessageDialogButton(content, OKButton_Click, MessageDialogButtonPosition.Right));
            return this;
        }

        public MessageDialogViewModel AddCancelButton(string content = "Cancel")
        { 
            Buttons.Add(new MessageDialogButton(content, CancelButton_Click, MessageDialogButtonPosition.Right));
            return this;
        }

        public MessageDialogViewModel AddYesButton(string content = "Yes")
        {
            Buttons.Add(new MessageDialogButton(content, YesButton_Click, MessageDialogButtonPosition.Right));
            return this;
        }

        public MessageDialogViewModel AddNoButton(string content = "No")
        {
            Buttons.Add(new MessageDialogButton(content, NoButton_Click, MessageDialogButtonPosition.Right));
            return this;
        }


        /// <summary>
        /// Closes the instance passed in, which ButtonClick always supplies as this same view
        /// model.
        /// </summary>
        private void YesButton_Click(MessageDialogViewModel window, MessageDialogButton button)
        {
            window.Close(MessageDialogResult.Yes);
        }
        private void NoButton_Click(MessageDialogViewModel window, MessageDialogButton button)
        {
            window.Close(MessageDialogResult.No);
        }

        private void CancelButton_Click(MessageDialogViewModel window, MessageDialogButton button)
        {
            window.Close(MessageDialogResult.Cancel);
        }

        private void OKButton_Click(MessageDialogViewModel window, MessageDialogButton button)
        {
            window.Close(MessageDialogResult.OK);
        }

        public static MessageDialogViewModel New()
        {
            return new MessageDialogViewModel();
        }

        /// <summary>
        /// Create a plain Message, with an OK Button 
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <returns>The dialog view model</returns>
        public static MessageDialogViewModel NewMessage(string message)
        {
            // Starts from a fresh instance, so each call yields an independent dialog with an OK
            // button appended.
            return MessageDialogBuilder.Message(new MessageDialogViewModel(), message).AddOkButton("OK");
        }

        public static async Task ShowMessage(string message)
        {
            await MessageDialogBuilder.Display(NewMessage(message));
        }



        /// <summary>
        /// Create a Message, with an OK and a Cancel Button
        /// </summary>
        /// <param name="message">message to display</param>
        public static MessageDialogViewModel NewOkCancel(string message)
        {
            return MessageDialogBuilder.Message(new MessageDialogViewModel(), message).AddOkButton("OK").AddCancelButton("Cancel");
        }

        public static async Task<bool> ShowOkCancel(string message)
        {
            // True only when the result is OK; Cancel or any other result yields false.
            return await MessageDialogBuilder.Display(NewOkCancel(message)) == MessageDialogResult.OK;
        }

        public static MessageDialogViewModel NewYesNo(string message)
        {
            return MessageDialogBuilder.Message(new MessageDialogViewModel(), message).AddYesButton("Yes").AddNoButton("No");
        }

        public static async Task<bool> ShowYesNo(string message)
        {
            return await MessageDialogBuilder.Display(NewYesNo(message)) == MessageDialogResult.Yes;
        }

        public static MessageDialogViewModel NewYesCancel(string message)
        {
            return MessageDialogBuilder.Message(new MessageDialogViewModel(), message).AddYesButton("Yes").AddCancelButton("Cancel");
        }

        public static async Task<bool> ShowYesCancel(string message)
        {
            // Yes maps to true, while Cancel or any other result maps to false.
            return await MessageDialogBuilder.Display(NewYesCancel(message)) == MessageDialogResult.Yes;
        }

        public static MessageDialogViewModel NewYesNoCancel(string message)
        {
            return MessageDialogBuilder.Message(new MessageDialogViewModel(), message).AddYesButton("Yes").AddNoButton("No").AddCancelButton("Cancel");
        }

        /// <summary>
        /// Returns the raw result, since three distinct outcomes cannot fit in a bool.
        /// </summary>
        public static async Task<MessageDialogResult> ShowYesNoCancel(string message)
        {
            return await MessageDialogBuilder.Display(NewYesNoCancel(message));
        }

    }
}
