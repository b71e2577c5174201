using FastReport;
using FastReport.CustomControls;
using System.Drawing;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a Windows combo box control.
    /// </summary>
    public class ComboBox : ComboBoxBase
    {
        /// <summary>
        /// Gets or sets a value specifying how automatic completion works
        /// when the user is entering text in the combo box.
        /// </summary>
        public AutoCompleteMode AutoCompleteMode { get; set; }

        /// <summary>
        /// Gets or sets a value specifying the source of a complete list of completed strings used for automatic completion 
        /// when the user is entering text into the combo box.
        /// </summary>
        public AutoCompleteSource AutoCompleteSource { get; set; }

        /// <summary>
        /// Gets or sets the flat style appearance of the combo box.
        /// </summary>
        public FlatStyle FlatStyle { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ComboBox"/> class.
        /// </summary>
        public ComboBox()
        {
            // SetComboBox, not SetControl, wires the inner events. It also makes the box editable,
            // so DropDownStyle starts as DropDown.
            SetComboBox(new FastReport.CustomControls.ComboBox());

            // Default colors and width for a new combo box.
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.Width = 120;
        }
    }
}
