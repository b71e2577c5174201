using System.Windows;
using System.Windows.Controls;
using CustomControls = FastReport.Forms.Wpf.CustomControls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the <see cref="CustomControls.ToolStripDropDownButton"/> class, which 
    /// wraps the CustomControls.ToolStripDropDownButton class from WPF.
    /// </summary>
    public class ToolStripDropDownButton : ToolStripDropDownButtonBase
    {
        #region Private fields

        private CustomControls.ToolStripDropDownButton button;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether an arrow is displayed on the subitem.
        /// </summary>
        public bool ShowDropDownArrow
        {
            get { return button.ShowDropDownArrow; }
            set { button.ShowDropDownArrow = value; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStripDropDownButton"/> class.
        /// </summary>
        public ToolStripDropDownButton(string text) : this()
        {
            Text = text;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStripDropDownButton"/> class.
        /// </summary>
        public ToolStripDropDownButton()
        {
            button = new CustomControls.ToolStripDropDownButton();
            SetButton(button);
            button.Click += (s, e) =>
            {
                // Opens only when there are items and the pop-up is not visible. This also covers
                // the 300 ms after a close, so a click that closes the pop-up does not reopen it.
                if (DropDown.Items.Count > 0 && !DropDown.Visible)
                    DropDown.Show(this);
            };
        }

        #endregion
    }
}
