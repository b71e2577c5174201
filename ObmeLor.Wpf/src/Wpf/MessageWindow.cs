/*
 * Modal message dialog with a message, optional custom content, an image, collapsible details and
 * a configurable row of buttons. It comes with fluent builder extensions and static helpers for
 * OK/Cancel, Yes/No and error dialogs. Buttons are model objects kept in an ObservableCollection.
 * Any change to that collection re-raises LeftButtons and RightButtons so the bound view rebuilds
 * both rows. A click on a rendered button finds its model through the Tag and runs its Action, and
 * the window closes if the action asked for it. The standard buttons set Result and close, and the
 * Show* helpers read Result after ShowDialog returns.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Logging;
using ObmeLor.WPF;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeLor.Wpf
{
    /// <summary>
    /// Passed to a button's action. The action may set Close to have the window closed after the
    /// action returns.
    /// </summary>
    public class MessageWindowButtonDelegateArgs : EventArgs
    {
        public MessageWindowButton Button { get; private set; }
        public bool Close { get; set; }

        public MessageWindowButtonDelegateArgs(MessageWindowButton button, bool close)
        {
            Button = button;
            Close = close;
        }
    }

    /// <summary>
    /// Model for one dialog button. Content raises PropertyChanged so a bound caption follows
    /// changes, as the Show/Hide Details toggle relies on.
    /// </summary>
    public class MessageWindowButton : INotifyPropertyChanged
    {
        private string _content;
        public MessageWindowButtonPosition Position { get; set; }
        public string Content 
        {
            get { return _content; }
            // Tells the compiler the setter assigns _content, so setting Content in the
            // constructor satisfies the nullable checks.
            [MemberNotNull(nameof(_content))]
            set { 
                _content = value; 
                OnPropertyChanged();
            }
        }
        public MessageWindowButtonDelegate Action { get; set; }

        public MessageWindowButton(string content, MessageWindowButtonDelegate action, MessageWindowButtonPosition position)
        {
            Content = content;
            Action = action; 
            Position = position;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public partial class MessageWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Filtered anew on every read and never cached, which is why Buttons_CollectionChanged
        /// raises notifications for both of these properties.
        /// </summary>
        public IEnumerable<MessageWindowButton> LeftButtons => Buttons.Where(x => x.Position == MessageWindowButtonPosition.Left);

        public IEnumerable<MessageWindowButton> RightButtons => Buttons.Where(x => x.Position == MessageWindowButtonPosition.Right);

        private string _message = "";
        public string Message 
        { 
            get { return _message; }
            set { _message = value; OnPropertyChanged(); }
        }

        private object? _messageContent;
        public object? MessageContent
        {
            get { return _messageContent; }
            set { _messageContent = value; OnPropertyChanged(); }
        }

        public ImageSource? _image;
        public ImageSource? Image
        {
            get { return _image; }
            set { _image = value; OnPropertyChanged(); }
        }

        private string _details = "";
        public string Details
        {
            get { return _details; }
            set { _details = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Dependency property rather than a notify-backed field; the Show Details actions flip it
        /// to expand or collapse the details area.
        /// </summary>
        public static readonly DependencyProperty ShowDetailsProperty
            = DependencyProperty.Register(nameof(ShowDetails), typeof(bool), typeof(MessageWindow));

        public bool ShowDetails
        {
            get { return (bool)GetValue(ShowDetailsProperty); }
            set { SetValue(ShowDetailsProperty, value); }
        }

        /// <summary>
        /// Static and shared by every window; both NewError overloads fall back to _warning when no
        /// image is given.
        /// </summary>
        private static readonly ImageSource _warning = WPF.Lucide.triangle_alert;
        private static readonly ImageSource _question = WPF.Lucide.circle_help;

        public static ImageSource WarningImage => _warning;
        public static ImageSource QuestionImage => _question;

        /// <summary>
        /// Set by the standard buttons just before they close the window; if the window closes any
        /// other way it keeps its prior value, initially the enum default.
        /// </summary>
        public MessageWindowResult Result { get; set; }
        public object? OtherResult { get; set; }

        public ObservableCollection<MessageWindowButton> Buttons { get; private set; } = new();

        public MessageWindow()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent, so any later Add refreshes the left and right
            // button lists.
            Buttons.CollectionChanged += Buttons_CollectionChanged;
        }

        private void Button_Click(object sender, RoutedEventArgs e) 
        {
            // Each rendered button carries its model in Tag. Args start with Close = false, so
            // custom actions keep the window open unless they set it; the standard actions call
            // Close themselves.
            if (sender is Button button && button.Tag is MessageWindowButton txtButton)
            {
                var args = new MessageWindowButtonDelegateArgs(txtButton, false);
                txtButton.Action.Invoke(this, args);
                if (args.Close)
                    Close();
            }
        }

        private void Buttons_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(LeftButtons));
            OnPropertyChanged(nameof(RightButtons));
        }

        /// <summary>
        /// Every Add* method returns the same window so calls can be chained.
        /// </summary>
        public MessageWindow AddButton(MessageWindowButton button)
        {
            Buttons.Add(button);
            return this;
        }
        /// <summary>
        /// OK, Cancel, Yes and No all sit in the right-hand group, in the order they are added.
        /// </summary>
        public MessageWindow AddOKButton(string content = "OK")
        {
            Buttons.Add(new MessageWindowButton(content, OKButton_Click, MessageWindowButtonPosition.Right));
            return this;
        }

        public MessageWindow AddCancelButton(string content = "Cancel")
        {
            Buttons.Add(new MessageWindowButton(content, CancelButton_Click, MessageWindowButtonPosition.Right));
            return this;
        }

        public MessageWindow AddYesButton(string content = "Yes")
        {
            Buttons.Add(new MessageWindowButton(content, YesButton_Click, MessageWindowButtonPosition.Right));
            return this;
        }

        public MessageWindow AddNoButton(string content = "No")
        {
            Buttons.Add(new MessageWindowButton(content, NoButton_Click, MessageWindowButtonPosition.Right));
            return this;
        }

        /// <summary>
        /// Result is assigned before Close so the caller of Display or ShowDialog can read it
        /// afterwards.
        /// </summary>
        private void YesButton_Click(MessageWindow window, MessageWindowButtonDelegateArgs args)
        {
            Result = MessageWindowResult.Yes;
            Close();
        }
        private void NoButton_Click(MessageWindow window, MessageWindowButtonDelegateArgs args)
        {
            Result = MessageWindowResult.No;
            Close();
        }

        private void CancelButton_Click(MessageWindow window, MessageWindowButtonDelegateArgs args)
        {
            Result = MessageWindowResult.Cancel;
            Close();
        }

        private void OKButton_Click(MessageWindow window, MessageWindowButtonDelegateArgs args)
        {
            Result = MessageWindowResult.OK;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static MessageWindow New() => new MessageWindow();

        /// <summary>
        /// Title, message and optional image with a single OK button; a null image leaves the image
        /// area empty.
        /// </summary>
        public static MessageWindow NewMessage(string message, string title, ImageSource? image = null)
            => new MessageWindow()
                .Title(title)
                .Message(message)
                .Image(image)
                .AddOKButton();
        public static void ShowMessage(string message, string title, ImageSource? image = null)
        {
            NewMessage(message, title, image)
                .Display();
        }
        
        /// <summary>
        /// Same dialog as NewMessage but with the title defaulting to "Warning"; the image argument
        /// is passed through unchanged.
        /// </summary>
        public static MessageWindow NewWarn(string message, string title = "Warning", ImageSource? image = null)
        {
            return NewMessage(message, title, image);
        }
        public static void Warn(string message, string title = "Warning", ImageSource? image = null)
        {
            NewMessage(message, title, image).Display();
        }

        public static MessageWindow NewOKCancel(string message, string title, ImageSource? image = null)
            => new MessageWindow()
                .Title(title)
                .Message(message)
                .Image(image)
                .AddOKButton()
                .AddCancelButton();
        /// <summary>
        /// True only when OK was pressed; Cancel or any other way of closing gives false unless
        /// Result already held OK.
        /// </summary>
        public static bool ShowOKCancel(string message, string title, ImageSource? image = null)
        {
            var result = NewOKCancel(message, title, image)
                  .Display();

            return result.Result == MessageWindowResult.OK;
        }

        public static MessageWindow NewYesNo(string message, string title, ImageSource? image = null)
            => new MessageWindow()
                .Title(title)
                .Message(message)
                .Image(image)
                .AddYesButton()
                .AddNoButton();
        public static bool ShowYesNo(string message, string title, ImageSource? image = null)
        {
            var result = NewYesNo(message, title, image)
                  .Display();

            return result.Result == MessageWindowResult.Yes;
        }

        public static MessageWindow NewYesNoCancel(string message, string title, ImageSource? image = null)
            => new MessageWindow()
                .Title(title)
                .Message(message)
                .Image(image)
                .AddYesButton()
                .AddNoButton()
                .AddCancelButton();
        /// <summary>
        /// Returns the raw result so the caller can tell Yes, No and Cancel apart.
        /// </summary>
        public static MessageWindowResult ShowYesNoCancel(string message, string title, ImageSource? image = null)
        {
            return NewYesNoCancel(message, title, image)
                .Display()
                .Result;
        }

        /// <summary>
        /// Exception overload. It logs through CoreUtils.LogException when shouldLog is set and
        /// uses exception.Message when message is null. The details area always gets the formatted
        /// exception. The Email Logs and Show Details buttons go to the left, and OK goes to the
        /// right.
        /// </summary>
        public static MessageWindow NewError(string message, Exception exception, string title = "Error", bool shouldLog = true, ImageSource? image = null)
        {
            if (shouldLog)
                CoreUtils.LogException(ClientFactory.UserID, exception);

            return new MessageWindow()
                .Title(title)
                .Message(message ?? exception.Message)
                .Details(CoreUtils.FormatException(exception))
                .Image(image ?? _warning)
                .AddButton(new MessageWindowButton("Email Logs", (window, button) => EmailLogs_Click(exception), MessageWindowButtonPosition.Left))
                .AddButton(new MessageWindowButton("Show Details",
                    (win, args) =>
                    {
                        // Toggles the details area and renames this same button. Content raises
                        // PropertyChanged, so the caption updates in place. Close is left false,
                        // so the window stays open.
                        win.ShowDetails = !win.ShowDetails;
                        args.Button.Content = win.ShowDetails ? "Hide Details" : "Show Details";
                    }, MessageWindowButtonPosition.Left))
                .AddOKButton("OK");
        }
        
        /// <summary>
        /// Opens a mail draft through the shell's mailto handler. The body holds the formatted
        /// exception and the tail of today's log file, escaped with Uri.EscapeDataString. If the
        /// handler cannot be started, the failure is logged and a plain message dialog tells the
        /// user to send the log themselves.
        /// </summary>
        private static void EmailLogs_Click(Exception e)
        {
            var exceptionText = CoreUtils.FormatException(e);
            // Keeps only the first 500 characters; for example, a 1,200-character trace is cut to
            // its first 500.
            if (exceptionText.Length > 500) exceptionText = exceptionText[..500];

            var body = $"Error logs for BRIVOTO:\n\nException:\n{exceptionText}\n\nRecent log entries:\n{ReadLogTail()}";
            var mailtoUri = $"mailto:support@helpdesk.example" +
                            $"?subject={Uri.EscapeDataString("BRIVOTO Error Logs")}" +
                            $"&body={Uri.EscapeDataString(body)}";
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailtoUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, ClientFactory.UserID, $"Unable to open email client: {ex.Message}");
                ShowMessage("Unable to open your email client.\n\nPlease email this log file to support@helpdesk.example", "Error");
            }
        }

        /// <summary>
        /// Reads the log file named for today (yyyy-MM-dd.log) under CoreUtils.GetPath(). A missing
        /// file or a read failure gives a bracketed placeholder string rather than an exception.
        /// </summary>
        private static string ReadLogTail()
        {
            var file = Path.Combine(CoreUtils.GetPath(), $"{DateTime.Today:yyyy-MM-dd}.log");
            if (!File.Exists(file)) return "(No log file found)";

            try
            {
                // Read last 1000 bytes of the current log file
                using var fs = File.OpenRead(file);
                // For a 5,000-byte file the stream moves to byte 4,000 and the last 1,000 bytes
                // are read; a file of 1,000 bytes or less is read whole.
                if (fs.Length > 1000)
                    fs.Seek(-1000, SeekOrigin.End);

                using var sr = new StreamReader(fs);
                return sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                return $"(Unable to read log file: {ex.Message})";
            }
        }

        /// <summary>
        /// String overload. Logs details, or message when details is null. The details area and its
        /// Show Details toggle are added only when details are given. Email Logs wraps the same
        /// text in a new Exception so it can share EmailLogs_Click.
        /// </summary>
        public static MessageWindow NewError(string message, string? details = null, string title = "Error", bool shouldLog = true, ImageSource? image = null)
        {
            if (shouldLog)
                Logger.Send(LogType.Error, ClientFactory.UserID, details ?? message);

            var window = new MessageWindow()
                .Title(title)
                .Message(message);

            if (details is not null)
                window.Details(details);

            window.Image(image ?? _warning)
                .AddButton(new MessageWindowButton("Email Logs",
                        (window, button) => EmailLogs_Click(new Exception(details ?? message)), 
                        MessageWindowButtonPosition.Left));

            if (details is not null)
            {
                window.AddButton(new MessageWindowButton("Show Details",
                    (win, args) =>
                    {
                        win.ShowDetails = !win.ShowDetails;
                        args.Button.Content = win.ShowDetails ? "Hide Details" : "Show Details";
                    }, MessageWindowButtonPosition.Left));
            }
            
            return window
                .AddOKButton("OK");
        }
        /// <summary>
        /// Builds the exception-based error dialog and blocks until it is closed.
        /// </summary>
        public static void ShowError(string message, Exception exception, string title = "Error", bool shouldLog = true, ImageSource? image = null)
        {
            NewError(message, exception, title, shouldLog, image)
                .Display();
        }
        /// <summary>
        /// Builds the text-based error dialog and blocks until it is closed.
        /// </summary>
        public static void ShowError(string message, string? details, string title = "Error", bool shouldLog = true, ImageSource? image = null)
        {
            NewError(message, details, title, shouldLog, image)
                .Display();
        }

        private static void ShowLogs_Click(MessageWindow window, MessageWindowButton button)
        {
            MessageWindowConsole console = new MessageWindowConsole("Logs",
               System.IO.Path.Combine(CoreUtils.GetPath(), $"{DateTime.Today:yyyy-MM-dd}.log"));
            console.ShowDialog();
        }
    }

    /// <summary>
    /// Fluent setters for MessageWindow. Each sets one property and returns the same window for
    /// chaining. Display shows the window modally and returns it once closed, so Result can be
    /// read.
    /// </summary>
    public static class MessageWindowBuilder
    {
        public static MessageWindow Title(this MessageWindow window, string title)
        {
            window.Title = title;
            return window;
        }
        public static MessageWindow Message(this MessageWindow window, string message)
        {
            window.Message = message;
            return window;
        }

        public static MessageWindow Content(this MessageWindow window, object content)
        {
            window.MessageContent = content;
            return window;
        }

        public static MessageWindow Image(this MessageWindow window, ImageSource? image)
        {
            window.Image = image;
            return window;
        }

        /// <summary>
        /// Sets the window's own title-bar Icon, which is separate from the Image shown beside the
        /// message.
        /// </summary>
        public static MessageWindow Icon(this MessageWindow window, ImageSource? image)
        {
            window.Icon = image;
            return window;
        }


        public static MessageWindow Details(this MessageWindow window, string details)
        {
            window.Details = details;
            return window;
        }

        /// <summary>
        /// Blocks on ShowDialog until the window closes.
        /// </summary>
        public static MessageWindow Display(this MessageWindow window)
        {
            window.ShowDialog();
            return window;
        } 
    }
}
