using System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a Windows radiobutton control.
    /// </summary>
    public class RadioButton : ToggleButtonBase
    {
        #region Protected Properties

        /// <summary>
        /// The WPF Control.
        /// </summary>
        protected new Wpf.Controls.RadioButton control { get; }

        #endregion Protected Properties

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RadioButton"/> class.
        /// </summary>
        public RadioButton()
        {
            control = new Wpf.Controls.RadioButton();
            SetControl(control);
            // Padding of 4 left and 1 top spaces the content from the round mark.
            control.Padding = new Wpf.Thickness(4, 1, 0, 0);
        }

        #endregion Public Constructors
    }
}
