using System.Windows.Controls;
using CustomControls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a Windows GroupBox.
    /// </summary>
    public class GroupBox : ContainerControl
    {
        /// <summary>
        /// Gets the underlying WPF control.
        /// </summary>
        protected new CustomControls.GroupBox control { get; }

        /// <inheritdoc/>
        public override string Text
        {
            get => control.Header?.ToString();
            set => control.Header = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupBox"/> class.
        /// </summary>
        public GroupBox()
        {
            control = new CustomControls.GroupBox();
            SetContentControl(control);
            Padding = new Padding(3);
            // The top inset of 12 keeps child controls below the group box header.
            DefaultPadding = new Padding(0, 12, 0, 0);
        }
    }
}
