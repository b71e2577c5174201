/*
 * Base for items whose WPF button opens a drop-down list. A subclass supplies the WPF element
 * through SetButton. The constructor creates a ContextMenuStrip as DropDown, and its Items serve
 * as DropDownItems. The drop-down's opening, opened, closed and item-clicked events are re-raised
 * as this item's events, and opened and closed are also mirrored into IsDropDownOpen on the
 * button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using sd = System.Drawing;
using CustomControls = FastReport.Forms.Wpf.CustomControls;

namespace System.Windows.Forms
{
    public class ToolStripDropDownButtonBase : ToolStripDropDownItem
    {
        #region Private Fields

        private CustomControls.DropDownButtonBase button;
        public ToolStripDropDown DropDown { get; set; }

        #endregion
        #region Public Properties

        /// <summary>
        /// Replaces the collection created by the ToolStripDropDownItem constructor, so the items
        /// live in the drop-down itself.
        /// </summary>
        public override ToolStripItemCollection DropDownItems => DropDown.Items;
        
        public override sd.Size ImageSize
        {
            get { return new sd.Size((int)button.ImageWidth, (int)button.ImageHeight); }
            set 
            {
                button.ImageWidth = value.Width;
                button.ImageHeight = value.Height;
            }
        }

        public bool Vertical
        {
            get { return button.IsVertical; }
            set { button.IsVertical = value; }
        }

        /// <inheritdoc/>
        public bool IsDropDownOpen
        {
            get { return button.IsDropDownOpen; }
            set { button.IsDropDownOpen = value; }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Must run before any member that reads button; subclasses call it from their
        /// constructors.
        /// </summary>
        protected void SetButton(CustomControls.DropDownButtonBase button)
        {
            this.button = button;
            SetControl(button);
            button.VerticalAlignment = VerticalAlignment.Stretch;
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // Keeps the drop-down's font in step with the button's.
            DropDown.Font = Font;
        }

        #endregion

        #region Public Methods

        public override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            button.Foreground = r.Foreground;
            button.Resources["Button.Static.Background"] = r.ButtonStaticBackground;
            button.Resources["Button.Static.Border"] = r.ButtonStaticBorder;
            button.Resources["Button.MouseOver.Background"] = r.ButtonMouseOverBackground;
            button.Resources["Button.MouseOver.Border"] = r.ButtonMouseOverBorder;
            button.Resources["Button.Arrow.Background"] = r.ButtonArrowBackground;

            // Passing the renderer on makes the drop-down restyle itself and its items.
            DropDown.Renderer = r;

            if (Parent?.Vertical ?? false)
            {
                button.Margin = new Thickness(0, 0, 0, 3);
            }
        }

        internal override void ResetImage()
        {
            base.ResetImage();
            button.Image = ImageSource;
        }

        protected override void UpdateText()
        {
            base.UpdateText();

            // button is still null when the constructor below sets DisplayStyle, because that runs
            // before a subclass calls SetButton.
            if (button != null)
            {
                button.Text = DisplayStyle == ToolStripItemDisplayStyle.None || DisplayStyle == ToolStripItemDisplayStyle.Image ? "" : Text;
            }
        }

        public ToolStripDropDownButtonBase()
        {
            // Handlers are attached only to this instance; a drop-down assigned later through the
            // DropDown setter is not wired to these events.
            DropDown = new ContextMenuStrip();
            DropDown.Opening += (object s, System.ComponentModel.CancelEventArgs e) => OnDropDownOpening(e);
            DropDown.Opened += (object s, EventArgs e) => 
            {
                OnDropDownOpened(e);
                IsDropDownOpen = true;
            };
            DropDown.Closed += (object s, ToolStripDropDownClosedEventArgs e) => 
            {
                OnDropDownClosed(e);
                IsDropDownOpen = false;
            };
            (DropDown as ContextMenuStrip).ItemClicked += (object s, ToolStripItemClickedEventArgs e) => OnDropDownItemClicked(e);
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        }

        #endregion
    }
}
