/*
 * Adapts a WPF tool-strip combo box into a ToolStripItem. The item's control is an InnerComboBox,
 * whose WPF element is installed through SetItemControl. Nearly every public property, and the
 * Items collection, reads and writes straight through to that combo box, so the item keeps no
 * copies of its own. The combo box's TextChanged, SelectedIndexChanged and SelectedValueChanged
 * are re-raised as this item's events, and ApplyStyle copies renderer brushes into resource keys
 * of the WPF element.
 */
using System;
using System.Windows.Controls;
using sd = System.Drawing;
using CustomControls = FastReport.Forms.Wpf.CustomControls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the <see cref="CustomControls.ToolStripComboBox"/> class, which 
    /// wraps the CustomControls.ToolStripComboBox class from WPF.
    /// </summary>
    public class ToolStripComboBox : ToolStripItem
    {
        #region Public Properties

        /// <summary>
        /// The inner combo box wrapper; its control member is the WPF element that this item
        /// displays.
        /// </summary>
        public ComboBoxBase ComboBox { get; }

        public ComboBoxStyle DropDownStyle
        {
            get { return ComboBox.DropDownStyle; }
            set { ComboBox.DropDownStyle = value; }
        }

        /// <summary>
        /// Overrides the ToolStripItem version, so setting Text here goes only to the combo box and
        /// skips that version's UpdateText and ResetAutoSizeValue calls.
        /// </summary>
        public override string Text
        {
            get { return ComboBox.Text; }
            set { ComboBox.Text = value; }
        }

        public int ItemHeight
        {
            get { return ComboBox.ItemHeight; }
            set { ComboBox.ItemHeight = value; }
        }

        public bool IntegralHeight
        {
            get { return ComboBox.IntegralHeight; }
            set { ComboBox.IntegralHeight = value; }
        }

        public DrawMode DrawMode
        {
            get { return ComboBox.DrawMode; }
            set { ComboBox.DrawMode = value; }
        }

        public int DropDownWidth
        {
            get { return ComboBox.DropDownWidth; }
            set { ComboBox.DropDownWidth = value; }
        }

        public int DropDownHeight
        {
            get { return ComboBox.DropDownHeight; }
            set { ComboBox.DropDownHeight = value; }
        }

        public int MaxDropDownItems
        {
            get { return ComboBox.MaxDropDownItems; }
            set { ComboBox.MaxDropDownItems = value; }
        }

        /// <summary>
        /// Returns the combo box's own collection, so items added here and through ComboBox.Items
        /// end up in one list.
        /// </summary>
        public ListControl.ObjectCollection Items => ComboBox.Items;

        public int SelectedIndex
        {
            get { return ComboBox.SelectedIndex; }
            set { ComboBox.SelectedIndex = value; }
        }

        public object SelectedItem
        {
            get { return ComboBox.SelectedItem; }
            set { ComboBox.SelectedItem = value; }
        }

        public bool Sorted
        {
            get { return ComboBox.Sorted; }
            set { ComboBox.Sorted = value; }
        }

        #endregion

        #region Public Events

        public event EventHandler SelectedIndexChanged;

        public event EventHandler SelectedValueChanged;

        #endregion

        #region Protected methods

        /// <summary>
        /// Left empty, so heights assigned through the base class never reach the WPF element;
        /// together with AutoSize set false in the constructor, the element's own layout decides
        /// the height.
        /// </summary>
        protected override void SetControlHeight(int value)
        {
            // do nothing: WPF ToolStripComboBox height depends on content
        }

        protected virtual void OnSelectedIndexChanged(EventArgs e)
        {
            SelectedIndexChanged?.Invoke(this, e);
        }

        protected virtual void OnSelectedValueChanged(EventArgs e)
        {
            SelectedValueChanged?.Invoke(this, e);
        }


        #endregion

        #region Public Methods

        /// <summary>
        /// Each renderer brush is stored under a resource key in the element's Resources; the
        /// disabled text brush is the renderer's shared DisabledForeground rather than a
        /// combo-specific one.
        /// </summary>
        public override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            var c = ComboBox.control;
            c.Foreground = r.Foreground;
            c.Resources["ComboBox.Static.Background"] = r.ComboBoxStaticBackground;
            c.Resources["ComboBox.Static.Border"] = r.ComboBoxStaticBorder;
            c.Resources["ComboBox.Static.Glyph"] = r.ComboBoxStaticGlyph;
            c.Resources["ComboBox.MouseOver.Background"] = r.ComboBoxMouseOverBackground;
            c.Resources["ComboBox.MouseOver.Border"] = r.ComboBoxMouseOverBorder;
            c.Resources["ComboBox.MouseOver.Glyph"] = r.ComboBoxMouseOverGlyph;
            c.Resources["ComboBox.Disabled.Background"] = r.ComboBoxDisabledBackground;
            c.Resources["ComboBox.Disabled.Foreground"] = r.DisabledForeground;
            c.Resources["ComboBox.Disabled.Border"] = r.ComboBoxDisabledBorder;
            c.Resources["ComboBox.Disabled.Glyph"] = r.ComboBoxDisabledGlyph;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStripComboBox"/> class.
        /// </summary>
        public ToolStripComboBox() 
        {
            ComboBox = new InnerComboBox();
            // SetItemControl installs the inner WPF element as this item's control and forwards
            // the combo box's Click to OnClick.
            SetItemControl(ComboBox);
            ComboBox.control.VerticalAlignment = VerticalAlignment.Stretch;
            // Leaves a 4-unit gap to the right of the combo box.
            ComboBox.control.Margin = new System.Windows.Thickness(0, 0, 4, 0);

            // Each handler re-raises through the protected On method, so overriding OnTextChanged,
            // OnSelectedIndexChanged or OnSelectedValueChanged intercepts the combo box's
            // notifications.
            ComboBox.TextChanged += (sender, e) =>
            {
                OnTextChanged(e);
            };

            ComboBox.SelectedIndexChanged += (sender, e) =>
            {
                OnSelectedIndexChanged(e);
            };

            ComboBox.SelectedValueChanged += (sender, e) =>
            {
                OnSelectedValueChanged(e);
            };

            // Replaces the true value set by the ToolStripItem constructor.
            AutoSize = false;
        }

        #endregion

        /// <summary>
        /// Lets the ComboBoxBase wrapper be built around the tool-strip variant of the WPF combo
        /// box through SetComboBox.
        /// </summary>
        private class InnerComboBox : ComboBoxBase
        {
            public InnerComboBox()
            {
                SetComboBox(new FastReport.Forms.Wpf.CustomControls.ToolStripComboBox());
            }
        }
    }
}
