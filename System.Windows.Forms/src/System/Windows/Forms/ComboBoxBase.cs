using System;
using FastReport;
using FastReport.CustomControls;
using System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the base class for combo boxes.
    /// </summary>
    public class ComboBoxBase : ListControl
    {
        #region Private Fields

        private OwnerDrawComboBox comboBox;
        /// <summary>
        /// True while Text syncs the selection and while SelectionChangeCommitted runs. This keeps
        /// the resulting index changes from re-entering OnSelectedIndexChanged, which itself sets
        /// Text.
        /// </summary>
        private bool suppressSelectionChanged = false;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets or sets a value specifying the style of the combo box.
        /// </summary>
        public ComboBoxStyle DropDownStyle
        {
            get { return comboBox.IsEditable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList; }
            set
            {
                // Any style other than DropDown makes the box non-editable. Only DropDownList also
                // applies the drop-down-list look.
                comboBox.IsEditable = value == ComboBoxStyle.DropDown;
                if (value == ComboBoxStyle.DropDownList)
                    comboBox.SetDropDownList();
            }
        }

        /// <inheritdoc/>
        public override string Text
        {
            get { return comboBox.ComboText; }
            set
            {
                suppressSelectionChanged = true;

                if (comboBox.ComboText != value)
                {
                    comboBox.ComboText = value;
                    OnTextChanged(System.EventArgs.Empty);
                }
                // The index is re-synced even when the text is unchanged. With no exact match,
                // FindStringExact gives -1 and the selection is cleared.
                comboBox.SelectedIndex = FindStringExact(value);

                suppressSelectionChanged = false;
            }
        }

        /// <summary>
        /// Gets or sets the height of an item in the combo box.
        /// </summary>
        public int ItemHeight
        {
            // Stored in device-independent units. At DpiScale 1.5, setting 30 stores 20 and reads
            // back 30, but setting 25 stores 16 and reads back 24.
            get { return (int)(comboBox.ItemHeight * DpiScale); }
            set { comboBox.ItemHeight = (int)(value / DpiScale); }
        }

        private DrawMode drawMode;

        /// <summary>
        /// Gets or sets a value indicating whether you are responsible 
        /// for drawing the items in the <see cref="ComboBox"/> control or the operating system is responsible for drawing.
        /// </summary>
        public DrawMode DrawMode
        {
            get { return drawMode; }
            set 
            { 
                drawMode = value;
                // Switching back to Normal only records the value. The inner box stays
                // owner-drawn.
                if (value != DrawMode.Normal)
                    comboBox.SetOwnerDraw();                    
            }
        }

        /// <summary>
        /// Gets or sets the width, in pixels, of the drop-down box.
        /// </summary>
        public int DropDownWidth
        {
            get { return (int)(comboBox.DropDownWidth * DpiScale); }
            // The getter truncates to int, so a read can come back one pixel smaller than what was
            // set.
            set { comboBox.DropDownWidth = value / DpiScale; }
        }

        /// <summary>
        /// Gets or sets the maximum height, in pixels, of the drop-down box.
        /// </summary>
        public int DropDownHeight
        {
            get { return (int)(comboBox.MaxDropDownHeight * DpiScale); }
            set { comboBox.MaxDropDownHeight = value / DpiScale; }
        }

        /// <summary>
        /// Gets or sets the maximum number of items to be shown in the drop-down list.
        /// </summary>
        public int MaxDropDownItems { get; set; }
        #endregion Public Properties

        #region Public Events
        /// <summary>
        /// Occurs when a visual aspect of a <see cref="DrawMode.OwnerDrawFixed"/> or 
        /// <see cref="DrawMode.OwnerDrawVariable"/> drop-down box needs to be updated.
        /// </summary>
        public event DrawItemEventHandler DrawItem;

        /// <summary>
        /// Occurs before a <see cref="DrawItem"/> event for a <see cref="DrawMode.OwnerDrawVariable"/> drop-down box is raised.
        /// </summary>
        public event MeasureItemEventHandler MeasureItem;

        /// <summary>
        /// Occurs when the drop-down portion of a combo box is shown.
        /// </summary>
        public event System.EventHandler DropDown;

        /// <summary>
        /// Occurs when the selected item has changed and has been committed.
        /// </summary>
        public event System.EventHandler SelectionChangeCommitted;

        #endregion Public Events

        #region Protected Methods

        /// <summary>
        /// Raises the <see cref="DrawItem"/> event.
        /// </summary>
        protected virtual void OnDrawItem(DrawItemEventArgs e)
        {
            DrawItem?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="MeasureItem"/> event.
        /// </summary>
        protected virtual void OnMeasureItem(MeasureItemEventArgs e)
        {
            MeasureItem?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="DropDown"/> event.
        /// </summary>
        protected virtual void OnDropDown(System.EventArgs e)
        {
            DropDown?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="ListControl.SelectedIndexChanged"/> event.
        /// </summary>
        protected override void OnSelectedIndexChanged(System.EventArgs e)
        {
            if (suppressSelectionChanged == true)
                return;         

            // For easier use
            if (SelectedIndex != -1 && Items[SelectedIndex] is string)
                Text = Items[SelectedIndex].ToString();
            // A fixed list with no selection shows empty text. An editable box keeps whatever was
            // typed.
            if (SelectedIndex == -1 && !comboBox.IsEditable)
                Text = null;

            // The base event fires after Text matches the new selection.
            base.OnSelectedIndexChanged(e);

            // SelectionChangeCommitted happens only when drop-down list is opened
            // and selected index was changed during this opening.
            if (comboBox.IsDropDownOpen) 
            {
                // Suppressed so a handler that changes the selection does not raise this event
                // again.
                suppressSelectionChanged = true;
                SelectionChangeCommitted?.Invoke(this, e);
                suppressSelectionChanged = false;
            }
        }

        /// <summary>
        /// Control specific height setting. Not actions for fix container height.
        /// </summary> 
        protected override void SetControlHeight(int value)
        {
        }

        #endregion // Protected Methods

        #region Protected Constructors

        /// <summary>
        /// Call from descendant constructor instead of SetControl.
        /// </summary>
        /// <param name="comboBox">The inner combo box control.</param>
        protected void SetComboBox(OwnerDrawComboBox comboBox)
        {
            this.comboBox = comboBox;
            this.SetControl(comboBox);

            // Editable by default.
            comboBox.IsEditable = true;

            comboBox.TextChanged += (sender, e) => OnTextChanged(e);
            comboBox.DrawItem += (sender, e) => OnDrawItem(e);
            comboBox.MeasureItem += (sender, e) => OnMeasureItem(e);
            comboBox.DropDownOpened += (sender, e) => OnDropDown(e);
        }
        #endregion Protected Constructors

        #region Public Methods
        /// <inheritdoc/>
        public override void Refresh()
        {
          base.Refresh();
          // Repaints the template's "nullItem" part when the template has one.
          if (comboBox.Template.FindName("nullItem", comboBox) is OwnerDrawItem wpfItem)
            wpfItem.InvalidateVisual();
        }
        #endregion //Public Methods
    }
}
