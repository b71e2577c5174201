/*
 * Wraps a custom WPF text box as a tool strip item, passing text, input options, read-only state
 * and length limit straight through to it. Text changes are forwarded as the item's TextChanged
 * event, and styling writes the renderer's colors into resource keys used by the text box.
 */
using System.Windows.Controls;
using WPF = System.Windows;
using CCControls = FastReport.CustomControls;

namespace System.Windows.Forms
{
    /// <summary>
    /// ToolStripTextBox
    /// </summary>
    public class ToolStripTextBox : ToolStripItem
    {
        private CCControls.ToolStripTextBox textbox;
        /// <summary>
        /// The getter returns this stored value rather than reading the WPF alignment back.
        /// </summary>
        private HorizontalAlignment textBoxTextAlign;
        #region Public Properties

        public override string Text
        {
            get
            {
                return textbox.Text;
            }
            set
            {
                textbox.Text = value;
            }
        }

        public bool AcceptsReturn
        {
            get
            {
                return textbox.AcceptsReturn;
            }
            set
            {
                textbox.AcceptsReturn = value;
            }
        }

        public bool AcceptsTab
        {
            get
            {
                return textbox.AcceptsTab;
            }
            set
            {
                textbox.AcceptsTab = value;
            }
        }

        public bool ReadOnly
        {
            get
            {
                return textbox.IsReadOnly;
            }
            set
            {
                textbox.IsReadOnly = value;
            }
        }

        public HorizontalAlignment TextBoxTextAlign
        {
            get
            {
                return textBoxTextAlign;
            }
            set
            {
                textBoxTextAlign = value;
                // Center and Right map to their WPF counterparts; Left and any other value fall
                // back to Left.
                textbox.HorizontalContentAlignment = value switch
                {
                    HorizontalAlignment.Center => WPF.HorizontalAlignment.Center,
                    HorizontalAlignment.Right => WPF.HorizontalAlignment.Right,
                    _ => WPF.HorizontalAlignment.Left
                };

            }
        }

        public int MaxLength
        {
            get
            {
                return textbox.MaxLength;
            }
            set
            {
                textbox.MaxLength = value;
            }
        }

        #endregion Public Properties
        public override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            textbox.Resources["TextBox.ControlText"] = r.Foreground;
            textbox.Resources["TextBox.Static.Background"] = r.TextBoxStaticBackground;
            // The border colors come from the renderer's combo box entries, so text boxes use the
            // same border colors as combo boxes.
            textbox.Resources["TextBox.Static.Border"] = r.ComboBoxStaticBorder;
            textbox.Resources["TextBox.MouseOver.Border"] = r.ComboBoxMouseOverBorder;
            textbox.Resources["TextBox.Disabled.Border"] = r.ComboBoxDisabledBorder;
        }

        public ToolStripTextBox()
            : base()
        {
            textbox = new CCControls.ToolStripTextBox();
            SetControl(textbox);
            textbox.VerticalAlignment = VerticalAlignment.Center;
            // The WPF event args are handed on unchanged to OnTextChanged.
            textbox.TextChanged += (s, e) => OnTextChanged(e);

            AutoSize = false;
        }
    }
}
