using System.Windows.Input;
using WPF = System.Windows;
using WinControls = System.Windows.Controls;
using WinPrimitives = System.Windows.Controls.Primitives;

namespace System.Windows.Forms
{
    /// <summary>
    /// ToolTip
    /// </summary>

    public class ToolTip : IDisposable
    {
        /// <summary>
        /// Maps each control to its tooltip text. A control's key is added once, and its mouse
        /// handlers with it.
        /// </summary>
        private Collections.Hashtable strings;
        private Timer timer;
        private Control activeControl;

        protected WinControls.ToolTip tooltip { get; }
        
        /// <summary>
        /// Gets or sets whether the <see cref="ToolTip"/> is active.
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// Gets or sets the period of time the <see cref="ToolTip"/> remains visible
        /// if the pointer is stationary on a control with specified tooltip text. 
        /// </summary>
        public int AutoPopDelay { get; set; }

        /// <summary>
        /// Gets or sets the length of time the pointer must remain stationary within a 
        /// control's bounds before the <see cref="ToolTip"/> window is displayed.
        /// </summary>
        public int InitialDelay { get; set; }

        /// <summary>
        /// Gets or sets the length of time that must transpire before subsequent 
        /// <see cref="ToolTip"/> windows appear as the pointer moves from one 
        /// control to another. 
        /// </summary>
        public int ReshowDelay { get; set; }

        /// <summary>
        /// Gets or sets whether to display a <see cref="ToolTip"/> window even when 
        /// its parent control is not active.
        /// </summary>
        public bool ShowAlways { get; set; }

        /// <summary>
        /// This handler is never subscribed; SetToolTip hooks control_MouseLeave instead.
        /// </summary>
        private void Control_MouseLeave(object sender, EventArgs e)
        {
            Hide(sender as Control);
        }

        /// <summary>
        /// Returns the tooltip text associated with the specified control.
        /// </summary>
        public string GetToolTip(Control control)
        {
            // A control without text gives an empty string, not null.
            return (string)strings[control] ?? "";
        }

        /// <summary>
        /// Associates tooltip text with the specified control.
        /// </summary>
        public void SetToolTip(Control control, string text)
        {
            // Events are hooked only on the first call for a control, so setting the text again
            // does not hook them twice.
            if (!strings.ContainsKey(control))
            {
                control.MouseEnter += control_MouseEnter;
                control.MouseLeave += control_MouseLeave;
                control.MouseMove += control_MouseMove;
                control.MouseDown += control_MouseDown;
            }
            strings[control] = text;

            // When the pointer is already over the control, the tooltip shows at once instead of
            // waiting for the next mouse enter.
            if (control.control.IsMouseOver)
            {
                activeControl = control;
                ShowTooltip(control);
            }
        }

        private void control_MouseEnter(object sender, EventArgs e)
        {
            timer.Start();
            activeControl = (Control)sender;
        }

        private void control_MouseLeave(object sender, EventArgs e)
        {
            timer.Stop();
            HideTooltip();
            activeControl = null;
        }

        /// <summary>
        /// While the tooltip is closed, each move restarts the hover timer, so it opens only after
        /// the pointer stays still for the hover time.
        /// </summary>
        private void control_MouseMove(object sender, MouseEventArgs e)
        {
            if (!tooltip.IsOpen)
            {
                timer.Stop();
                timer.Start();
            }
        }

        private void control_MouseDown(object sender, MouseEventArgs e)
        {
            timer.Stop();
            HideTooltip();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // One-shot: the timer stops so the tooltip opens once per hover.
            timer.Stop();
            ShowTooltip(activeControl);
        }

        private void ShowTooltip(Control control)
        {
            // The position is in device-independent units; it is scaled to pixels here because
            // Show divides by DpiScale again.
            var point = Mouse.GetPosition(control.control);
            Show(GetToolTip(control), control,
                control.control.FlowDirection == WPF.FlowDirection.RightToLeft ?
                (int)((control.control.ActualWidth - point.X) * control.DpiScale) : (int)(point.X * control.DpiScale), 
                (int)((point.Y + 18) * control.DpiScale));
        }

        private void HideTooltip()
        {
            tooltip.IsOpen = false;
        }

        /// <summary>
        /// x and y are in pixels and are converted back to device-independent units before use.
        /// </summary>
        public void Show(string text, Control control, int x, int y)
        {
            x = (int)(x / control.DpiScale);
            y = (int)(y / control.DpiScale);

            tooltip.Placement = WinPrimitives.PlacementMode.Relative;
            tooltip.PlacementTarget = control.control;
            // In right-to-left layout the offset is turned back into a left-edge offset from the
            // control's width.
            tooltip.HorizontalOffset = control.control.FlowDirection == WPF.FlowDirection.RightToLeft ? control.Width / control.DpiScale - x : x;
            tooltip.VerticalOffset = y;
            tooltip.Content = text;
            tooltip.FlowDirection = control.control.FlowDirection;
            tooltip.IsOpen = true;
        }

        /// <summary>
        /// Hides the specified control's tooltip.
        /// </summary>
        public void Hide(Control control)
        {
            HideTooltip();
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        public ToolTip()
        {
            tooltip = new WinControls.ToolTip();
            strings = new Collections.Hashtable();
            timer = new Timer();
            // Uses the system mouse hover time, so the delay matches the desktop setting.
            // AutoPopDelay, InitialDelay and ReshowDelay are not used.
            timer.Interval = SystemInformation.MouseHoverTime;
            timer.Tick += timer_Tick;
        }

        public ToolTip(ComponentModel.IContainer container)
            : this()
        {
        }
    }
}
