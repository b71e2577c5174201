/*
 * Implements a drag handle that resizes the sibling control docked to the same edge. A press
 * records the grab point and lays a black indicator control over the splitter. Moves made with the
 * left button shift only that indicator, within the parent's bounds. Release applies the
 * indicator's offset to the sibling's width or height, disposes the indicator and raises
 * SplitterMoved. The indicator field links the three mouse handlers and is non-null only while a
 * drag is under way.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Input;
using Rectangle = System.Drawing.Rectangle;

namespace System.Windows.Forms
{
    [ToolboxItemFilter("System.Windows.Forms", ToolboxItemFilterType.Allow)]

    /// <summary>
    /// Represents a control that can be relocated
    /// </summary>
    public class Splitter : Control
    {
        #region Private Fields

        private Control indicator;
        /// <summary>
        /// Press location in the splitter's own client coordinates. Moves subtract it so the grab
        /// point stays under the cursor.
        /// </summary>
        private System.Drawing.Point mouseDownPoint;

        #endregion // Private Fields

        #region Public Properties

        /// <inheritdoc/>
        public override DockStyle Dock 
        {
            get => base.Dock;
            set
            {
                base.Dock = value;
                // Left or Right docking means a vertical bar moved sideways. Any other value,
                // including Fill or None, gets the horizontal-split cursor and a height of 3.
                this.Cursor = (value == DockStyle.Left) || (value == DockStyle.Right) ? Cursors.VSplit : Cursors.HSplit;
                if((value == DockStyle.Left) || (value == DockStyle.Right))
                {
                    this.Width = 3;
                }
                else
                {
                    this.Height = 3;
                }
            } 
        }

        /// <summary>
        /// Minimum size.
        /// </summary>
        public int MinSize { get; set; }

        /// <summary>
        /// Minimum extra.
        /// </summary>
        public int MinExtra { get; set; }
        #endregion // Public Properties

        #region Public Events

        /// <summary>
        /// Fires when the splitter is moved.
        /// </summary>
        public event SplitterEventHandler SplitterMoved;

        #endregion

        #region Private Methods

        private Control GetResizableControl()
        {
            // Searches from the last child down and returns the first other control with the same
            // Dock, or null if no sibling shares it.
            for(var i = Parent.Controls.Count - 1; i >= 0; i--)
            {
                var ctrl = Parent.Controls[i];
                if (ctrl != this && ctrl.Dock == this.Dock)
                {
                    return ctrl;
                }
            }
            return null;
        }
        
        #endregion

        #region Protected Methods

        /// <summary>
        /// <see cref="SplitterMoved"/>.
        /// </summary>
        /// <param name="e"><see cref="SplitterMoved"/>.</param>
        protected virtual void OnSplitterMoved(SplitterEventArgs e)
        {
            SplitterMoved?.Invoke(this, e);
        }

        /// <inheritdoc/>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // With no sibling to resize, no indicator is created, so the move and release handlers
            // do nothing.
            if(GetResizableControl() == null)
            {
                return;
            }

            mouseDownPoint = e.Location;

            // The indicator is a separate black control on the parent with the splitter's bounds.
            // It is brought to the front so it shows over the panels, while the real splitter
            // stays where it is until release.
            indicator = new Control();
            indicator.BackColor = System.Drawing.Color.Black;
            indicator.Parent = Parent;
            indicator.Location = this.Location;
            indicator.Size = this.Size;
            indicator.BringToFront();
        }

        /// <inheritdoc/>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if(e.Button == MouseButtons.Left)
            {
                if(indicator == null)
                    return;

                if(this.Dock == DockStyle.Left || this.Dock == DockStyle.Right)
                {
                    // Example: Left 100, grabbed at X 1 and mouse now at X 21 gives x 120. A
                    // position below zero or below MinSize, or one that would push the bar past
                    // the parent's far edge, leaves the indicator where it was.
                    var x = this.Left + e.X - mouseDownPoint.X;
                    if(x >= 0 && x < Parent.Width - Width && x >= MinSize)
                        indicator.Left = x; 
                }
                else
                {
                    var y = this.Top + e.Y - mouseDownPoint.Y;
                    if(y >= 0 && y < Parent.Height - Height && y >= MinSize)
                        indicator.Top = y; 
                }
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (indicator == null)
                return;

            var ctrl = GetResizableControl();
            if (ctrl == null)
            {
                return;
            }

            if (Dock == DockStyle.Left)
            {
                // For a left dock the sibling grows by the distance the indicator moved right.
                // Splitter at 100 and indicator at 120 give Width -= -20, so the sibling is 20
                // wider. Right and Bottom docks flip the sign because the sibling lies past the
                // splitter.
                ctrl.Width -= Left - indicator.Left;
            }
            else if (Dock == DockStyle.Right)
            {
                ctrl.Width += Left - indicator.Left;
            }
            else if (Dock == DockStyle.Top)
            {
                ctrl.Height -= Top - indicator.Top;
            }
            else if(Dock == DockStyle.Bottom)
            {
                ctrl.Height += Top - indicator.Top;
            }

            // Disposing and clearing the indicator ends the drag.
            indicator.Dispose();
            indicator = null;
            // The event args carry zeros in their first two values and the resized sibling's new
            // width and height in the last two.
            OnSplitterMoved(new SplitterEventArgs(0, 0,ctrl.Width, ctrl.Height));
        }
        #endregion

        #region Public Constructors

        /// <summary>
        /// Creates an instance of the <see cref="Splitter"/>
        /// </summary>
        public Splitter()
        {
            // Docking left at construction also sets the vertical-split cursor and a width of 3.
            Dock = DockStyle.Left;
        }
        #endregion
    }
}
