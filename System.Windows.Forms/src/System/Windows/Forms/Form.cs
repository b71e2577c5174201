using System;
using System.Drawing;
using System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a window or dialog box.
    /// </summary>
    public class Form : ContainerControl, IWin32Window
    {
        /// <summary>
        /// Set once the wrapped window has closed; it is never cleared, so a closed form stays
        /// reported as disposed.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// True only while the Closing handler runs, so that a DialogResult set from a FormClosing
        /// handler does not call Close again on a window that is already closing.
        /// </summary>
        private bool isClosing;
        /// <summary>
        /// Recorded by Show and ShowDialog; the maximize handler in the constructor only acts for
        /// modal forms.
        /// </summary>
        private bool isModal;
        private DialogResult dialogResult;
        private Icon icon;
        private Button acceptButton;
        private Button cancelButton;
        
        /// <summary>
        /// Allows you to use your own title bar instead of the Windows-provided bar.
        /// </summary>
        /// <remarks>
        /// To enable this feature, set this field to <b>true</b> in the application startup code 
        /// before initializing any form.
        /// </remarks>
        public static bool UseCustomWindowChrome;

        /// <summary>
        /// Gets a <see cref="System.Windows.Window"/> object that represents this window.
        /// </summary>
        public Window window { get; }
        
        /// <summary>
        /// Gets a value indicating whether the window has a custom title bar.
        /// </summary>
        public bool IsCustomWindowChrome => window is CustomControls.ChromeWindow;

        /// <summary>
        /// Determines whether a window is the dialog window or a control in a form.
        /// </summary>
        public DialogResult DialogResult
        {
            // Stays None until something assigns a result, so a dialog closed from the title bar
            // returns None.
            get => dialogResult;
            set
            {
                dialogResult = value;
                // Any result other than None ends the dialog, the same way the classic API
                // behaves; None leaves the window open.
                if (value != DialogResult.None)
                {
                    // Inside Closing the window is already on its way out, and calling Close again
                    // there would re-enter the close sequence.
                    if (!isClosing && isModal && window.IsVisible)
                        window.Close();
                }
            }
        }

        /// <inheritdoc/>
        public override string Text
        {
            get => window.Title;
            set => window.Title = value;
        }

        /// <inheritdoc/>
        public override int Left
        {
            // The wrapped window works in device-independent units while this API works in pixels;
            // at a DpiScale of 1.5, a window Left of 100 reads as 150.
            get => (int)(window.Left * DpiScale);
            // Divides in the opposite direction, so at a scale of 1.5, setting 150 stores 100 on
            // the window.
            set => window.Left = value / DpiScale;
        }

        /// <inheritdoc/>
        public override int Top
        {
            get => (int)(window.Top * DpiScale);
            set => window.Top = value / DpiScale;
        }

        /// <inheritdoc/>
        public override System.Drawing.Size ClientSize 
        { 
            get
            {
                // ClientSizeDelta is the size of the frame and title bar; the client area is the
                // outer size minus that, so a 300x200 form with a 16x39 delta has a 284x161 client
                // area.
                var delta = ((IForm)window).ClientSizeDelta;
                return new System.Drawing.Size(Width - delta.Width, Height - delta.Height); 
            }
            set 
            {
                var delta = ((IForm)window).ClientSizeDelta;
                // The frame is added back so the requested client area is what remains inside the
                // border.
                Width = value.Width + delta.Width;
                Height = value.Height + delta.Height;
            }
        }

        /// <summary>
        /// Gets or sets the style of window border and title bar.
        /// </summary>
        public FormBorderStyle FormBorderStyle
        {
            get => ((IForm)window).FormBorderStyle;
            set => ((IForm)window).FormBorderStyle = value;
        }

        /// <summary>
        /// Determines whether to display a 'maximize' button on the title bar.
        /// </summary>
        public bool MaximizeBox
        {
            get => ((IForm)window).MaximizeBox;
            set => ((IForm)window).MaximizeBox = value;
        }

        /// <summary>
        /// Determines whether to display a 'Minimize' button on the title bar.
        /// </summary>
        public bool MinimizeBox
        {
            get => ((IForm)window).MinimizeBox;
            set => ((IForm)window).MinimizeBox = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the form will receive key events before the event is passed to the control that has focus.
        /// </summary>
        public bool KeyPreview { get; set; }

        /// <summary>
        /// Determines whether to display the icon on the window or dialog box.
        /// </summary>
        public bool ShowIcon
        {
            get => ((IForm)window).ShowIcon;
            set => ((IForm)window).ShowIcon = value;
        }

        /// <summary>
        /// Gets or sets a reference to the current form container.
        /// </summary>
        public Form MdiParent { get; set; }

        /// <summary>
        /// Gets or sets the icon on the window or dialog box.
        /// </summary>
        public Icon Icon
        {
            get => icon;
            set
            {
                icon = value;
                window.Icon = Helper.GetIcon(icon);
            }
        }

        /// <summary>
        /// Gets or sets whether the form is displayed as a top-most form.
        /// </summary>
        public bool TopMost
        {
            get => window.Topmost;
            set => window.Topmost = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to display a window in the Windows taskbar.
        /// </summary>
        public bool ShowInTaskbar
        {
            get => window.ShowInTaskbar;
            set => window.ShowInTaskbar = value;
        }

        /// <summary>
        /// Gets or sets the starting position of a form at run time.
        /// </summary>
        public FormStartPosition StartPosition { get; set; }

        /// <summary>
        /// Gets or sets the control that is activated when the user presses Enter regardless of which control has focus.
        /// </summary>
        public Button AcceptButton
        {
            get => acceptButton;
            set
            {
                if (value != acceptButton)
                {
                    if (acceptButton != null)
                        ((acceptButton.control as System.Windows.Controls.Button)).IsDefault = false;
                    if (value != null)
                        ((value.control as System.Windows.Controls.Button)).IsDefault = true;
                    acceptButton = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the button control that is clicked when the user presses the ESC key.
        /// </summary>
        public Button CancelButton
        {
            get => cancelButton;
            set
            {
                if (value != cancelButton)
                {
                    if (cancelButton != null)
                        ((cancelButton.control as System.Windows.Controls.Button)).IsCancel = false;
                    if (value != null)
                        ((value.control as System.Windows.Controls.Button)).IsCancel = true;
                    cancelButton = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the form that owns this form.
        /// </summary>
        public Form Owner 
        { 
            // A Form is found through the Tag of its owning window, so an owner that is a plain
            // platform window reads as null here.
            get => window.Owner?.Tag as Form;
            set => window.Owner = value?.window;
        }

        /// <summary>
        /// Gets the control that currently has focus.
        /// </summary>
        public Control ActiveControl
        {
            get
            {
                // A focused element whose Tag is not a wrapper control, such as an inner part of a
                // template, yields null.
                if (System.Windows.Input.FocusManager.GetFocusedElement(window) is System.Windows.Controls.Control focused)
                {
                    if (focused.Tag is Control result)
                        return result;
                }
                return null;
            }
            set
            {
                if (value != null)
                    value.Focus();
            }
        }

        /// <summary>
        /// Determines how a window is to appear when it is loaded.
        /// </summary>
        public FormWindowState WindowState
        {
            get => window.WindowState;
            set => window.WindowState = value;
        }

        /// <summary>
        /// Indicates whether the form has been disposed.
        /// </summary>
        public bool IsDisposed => isDisposed;
        
        /// <inheritdoc/>
        public override Rectangle DisplayRectangle => new Rectangle(new System.Drawing.Point(0, 0), ClientSize);

        /// <summary>
        /// Occurs before a form is displayed for the first time.
        /// </summary>
        public event EventHandler Load;

        /// <summary>
        /// Occurs whenever the form is first displayed.
        /// </summary>
        public event EventHandler Shown;

        /// <summary>
        /// Occurs after the form is closed.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Occurs before the form is closed.
        /// </summary>
        public event FormClosingEventHandler FormClosing;

        /// <summary>
        /// Occurs after a form is closed.
        /// </summary>
        public event FormClosedEventHandler FormClosed;

        /// <summary>
        /// Uses the monitor under the mouse pointer rather than the monitor that holds the window.
        /// </summary>
        private void CenterWindowOnScreen()
        {
            var hWnd = NativeMethods.GetCurrentMonitorFromMousePosition();
            var r = NativeMethods.WorkAreaBoundsForMointor(hWnd);
            // The ratio between the target monitor's DPI and this form's DPI, so the pixel size
            // matches the monitor the window lands on.
            var dpiScale = (float)NativeMethods.GetDpiForMonitor(hWnd) / DeviceDpi;

            var width = (int)(Width * dpiScale);
            var height = (int)(Height * dpiScale);
            // Centres the rescaled size inside the work area, leaving out the taskbar; for a
            // 1920-wide area and a 600-wide window, the left edge is at 660.
            MoveWindow(r.left + (r.Width - width) / 2, 
                r.top + (r.Height - height) / 2, width, height);
        }
        
        private void CenterWindowOnParent()
        {
            if (Owner != null)
            {
                // The owner's Left and Width are already in pixels, so dividing by the owner's
                // scale turns the centred position back into window units.
                window.Left = (Owner.Left + (Owner.Width - Width) / 2) / Owner.DpiScale;
                window.Top = (Owner.Top + (Owner.Height - Height) / 2) / Owner.DpiScale;
            }
        }

        /// <summary>
        /// Any other start position leaves the window where it already is.
        /// </summary>
        private void SetWindowPosition()
        {
            if (StartPosition == FormStartPosition.CenterScreen)
                CenterWindowOnScreen();
            else if (StartPosition == FormStartPosition.CenterParent)
                CenterWindowOnParent();
        }

        /// <summary>
        /// Raises the <see cref="Load"/>event. 
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnLoad(EventArgs e)
        {
            Load?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="Shown"/> event. 
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data. </param>
        protected virtual void OnShown(EventArgs e)
        {
            Shown?.Invoke(this, e);
        }

        /// <summary>
        /// Represents a method that will handle the OnFormClosing event of a Form.
        /// </summary>
        /// <param name="e">A <see cref="FormClosingEventArgs"/> that contains the event data.</param>
        protected virtual void OnFormClosing(FormClosingEventArgs e)
        {
            FormClosing?.Invoke(this, e);
        }

        /// <summary>
        /// Represents a method that will handle the OnFormClosed event of a Form.
        /// </summary>
        /// <param name="e">A <see cref="FormClosedEventArgs"/> that contains the event data. </param>
        protected virtual void OnFormClosed(FormClosedEventArgs e)
        {
            // The order is FormClosed, then Closed, then the disposed flag, so handlers of both
            // events still see a form that is not yet marked disposed.
            FormClosed?.Invoke(this, e);
            OnClosed(EventArgs.Empty);
            isDisposed = true;
        }

        /// <summary>
        /// Raises the <see cref="Closed"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnClosed(EventArgs e)
        {
            Closed?.Invoke(this, e);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Closing the window makes the Closed handler run, and that handler raises FormClosed.
            if (disposing)
                window.Close();
        }

        /// <inheritdoc/>
        public override void ResumeLayout(bool resume)
        {
            // AutoScaleDimensions is the DPI the designer layout was made for; at a device DPI of
            // 144 and dimensions of 96, the ratio is 1.5 and every child is scaled up by that
            // amount.
            float ratio = DeviceDpi / AutoScaleDimensions.Width;
            if (AutoScaleMode == AutoScaleMode.Dpi || AutoScaleMode == AutoScaleMode.Font)
            {
                if (ratio != 1)
                    Scale(ratio, ratio);
            }

            base.ResumeLayout(resume);
            // After scaling, the layout is pushed to the platform controls.
            UpdateLayout();
        }

        /// <summary>
        /// Shows the form.
        /// </summary>
        public void Show()
        {
            // The position is set before Load and before the window is shown, so the window
            // appears in place.
            SetWindowPosition();
            OnLoad(EventArgs.Empty);
            isModal = false;
            window.Show();
        }

        /// <summary>
        /// Shows the form with a parent specified as an <see cref="System.Windows.Forms.IWin32Window"/> object.
        /// </summary>
        /// <param name="owner">Any object that implements <see cref="System.Windows.Forms.IWin32Window"/> that 
        /// represents the top-level window that will own this modal form. </param>
        public void Show(IWin32Window owner)
        {
            // An owner that is not a Form turns into null, and the form then has no owner.
            Owner = owner as Form;
            Show();
        }

        /// <summary>
        /// Shows the form as a modal dialog box with the currently active window set as its owner.
        /// </summary>
        /// <returns><see cref="System.Windows.Forms.DialogResult"/>One of the values of DialogResult.</returns>
        public DialogResult ShowDialog()
        {
            if (Owner == null)
            {
                var active = NativeMethods.ActiveWindow();
                // Owning the dialog to the active window keeps it in front of that window; the
                // form's own window and hidden windows are left out so the dialog does not own
                // itself or a hidden window.
                if (active != null && active != window && active.IsVisible)
                    window.Owner = active;
            }
            
            SetWindowPosition();
            OnLoad(EventArgs.Empty);
            isModal = true;
            // Blocks until the window closes; DialogResult has been set by then, or stays None.
            window.ShowDialog();
            return DialogResult;
        }

        /// <summary>
        /// Shows the form as a modal dialog box with the specified owner.
        /// </summary>
        /// <param name="owner">Any object that implements <see cref="System.Windows.Forms.IWin32Window"/> 
        /// that represents the top-level window that will own this modal form.</param>
        /// <returns><see cref="System.Windows.Forms.DialogResult"/>One of the values of DialogResult.</returns>
        public DialogResult ShowDialog(IWin32Window owner)
        {
            Owner = owner as Form;
            return ShowDialog();
        }
        
        /// <summary>
        /// Closes the form. 
        /// </summary>
        public void Close()
        {
            window.Close();
        }
        
        /// <summary>
        /// Conceals the form from the user. 
        /// </summary>
        public void Hide()
        {
            window.Hide();
        }
        
        /// <inheritdoc/>
        protected virtual void OnDpiChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A depth-first, pre-order walk that includes the starting control.
        /// </summary>
        private void EnumControls(Control control, Action<Control> action)
        {
            action.Invoke(control);
            foreach (Control c in control.Controls)
            {
                EnumControls(c, action);
            }
        }

        /// <summary>
        /// Moves the owner window.
        /// </summary>
        /// <param name="rect">New window bounds.</param>
        public void MoveWindow(Rectangle rect)
        {
            // Coordinates are in pixels.
            MoveWindow(rect.Left, rect.Top, rect.Width, rect.Height);
        }

        /// <summary>
        /// Moves the owner window.
        /// </summary>
        /// <param name="left">The new left position of the window.</param>
        /// <param name="top">The new top position of the window.</param>
        /// <param name="width">The new window width.</param>
        /// <param name="height">The new window height.</param>
        public void MoveWindow(int left, int top, int width, int height)
        {
            NativeMethods.MoveWindow(this, new Rectangle(left, top, width, height));
            
            // The window size is read back after the native move, so Width and Height match what
            // the system really applied, in pixels.
            Width = (int)(window.Width * DpiScale);
            Height = (int)(window.Height * DpiScale);            
        }

        /// <summary>
        /// Moves the owner window to the new DPI scale.
        /// </summary>
        /// <param name="left">The new left position of the window.</param>
        /// <param name="top">The new top position of the window.</param>
        /// <param name="target">Target visual object.</param>
        public void MoveWindow(int left, int top, System.Windows.Media.Visual target)
        {
            // backup the layout properties
            SuspendLayout();
            // This suspend and resume pair applies the scaling that is still pending before the
            // DPI factor is changed.
            ResumeLayout(false);
            
            SuspendLayout();
            // The ratio of the target's DPI scale to the current one; moving from a scale of 1.0
            // to 1.5 gives 1.5.
            var dpiScale = Helper.GetDpiScale(target) / DpiScale;
            NativeMethods.MoveWindow(this, new Rectangle(left, top, (int)(Width * dpiScale), (int)(Height * dpiScale)));
            // The design DPI is set to the new device DPI, so the next ResumeLayout works out a
            // ratio of 1 and does not scale the controls a second time.
            AutoScaleDimensions = new SizeF((int)(DeviceDpi * dpiScale), (int)(DeviceDpi * dpiScale));
            // Calls the base method on purpose, so the override does not scale again.
            base.ResumeLayout(false);

            EnumControls(this, (Control c) =>
            {
                // The form is skipped because its own size has already been handled by the move
                // above.
                if (c != this)
                    c.AfterDpiChange(1);
            });
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Form"/> class.
        /// </summary>
        public Form()
        {
            // create a nice title bar (optionally)
            window = UseCustomWindowChrome ? new CustomControls.ChromeWindow() : new SystemWindow();
            // The window is built before the content is attached, because the chrome choice
            // decides which content host is used.
            var content = ((IForm)window).ContentControl;
            SetContentControl(window, content);
            // Client-area changes, such as a resize by the user, run the wrapper layout again.
            content.SizeChanged += (s, e) => UpdateLayout();
            window.UseLayoutRounding = true;

            // needed to correctly handle Shown event
            window.Loaded += (sender, e) =>
            {
                // The Loaded event fires once, after the first layout, which matches when Shown
                // fires in the classic API.
                OnShown(e);
            };
            
            window.Closing += (sender, e) =>
            {
                isClosing = true;
                // Every close is reported as UserClosing, including Close called from code and
                // closes caused by DialogResult.
                FormClosingEventArgs args = new FormClosingEventArgs(CloseReason.UserClosing, false);
                OnFormClosing(args);
                e.Cancel = args.Cancel;
                if (args.Cancel)
                    DialogResult = DialogResult.None;
                isClosing = false;
            };
            
            window.Closed += (sender, e) =>
            {
                OnFormClosed(new FormClosedEventArgs(CloseReason.UserClosing));
            };
            
            window.StateChanged += (s, e) =>
            {
                // A modal dialog that is not in the taskbar carries its maximize over to the
                // application's main window.
                if (window.WindowState == System.Windows.WindowState.Maximized && isModal && !ShowInTaskbar)
                    System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Maximized;
            };
            
            DpiRescaler.Install(window, this, container, OnDpiChanged);

            // A default of 96 means the layout is treated as designed at 100% scaling until the
            // designer code sets its own value.
            AutoScaleDimensions = new SizeF(96, 96);
            BackColor = System.Drawing.SystemColors.Control;
        }
    }
}
