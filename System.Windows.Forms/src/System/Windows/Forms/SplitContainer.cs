/*
 * Builds a two-pane container from two SplitterPanel children with a draggable Splitter between
 * them, all docked inside this control. Which panel keeps a set size and which fills the rest is
 * not stored anywhere. It is read back from Panel1's Dock, so Orientation, FixedPanel and
 * SplitterDistance all work from the current dock styles. The constructor adds the three children
 * and then sets Orientation and FixedPanel to lay them out. It also forwards the inner splitter's
 * SplitterMoved event as this container's own.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.Design;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using Size = System.Drawing.Size;

namespace System.Windows.Forms
{
    [ToolboxItemFilter("System.Windows.Forms", ToolboxItemFilterType.Allow)]
    [DefaultEvent("SplitterMoved")]
    [Designer(DesignerConsts.ContainerControlDesignerAssemblyName)]
    public class SplitContainer : ContainerControl, ISupportInitialize
    {
        #region Private Fields

        /// <summary>
        /// Backing value for Orientation. Its default is Horizontal, so the setter's equality check
        /// does not skip the constructor's assignment of Vertical.
        /// </summary>
        private Orientation orientation;

        #endregion

        #region Properties

        /// <summary>
        /// Drag handle between the two panels. It resizes whichever sibling has the same Dock
        /// value, so the splitter's Dock must match the fixed panel's for dragging to resize that
        /// panel.
        /// </summary>
        private Splitter Splitter
        {
            get;
        }

        /// <summary>
        /// Panel1.
        /// </summary>
        public SplitterPanel Panel1
        {
            get;
        }

        /// <summary>
        /// Panel2.
        /// </summary>
        public SplitterPanel Panel2
        {
            get;
        }

        /// <summary>
        /// Panel1MinSize.
        /// </summary>
        public int Panel1MinSize
        {
            get;
            set;
        }

        /// <summary>
        /// Panel2MinSize.
        /// </summary>
        public int Panel2MinSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets orientation.
        /// </summary>
        public Orientation Orientation
        {
            get => orientation;
            set
            {
                // Returning early on an unchanged value avoids docking the children again for
                // nothing.
                if (orientation == value)
                    return;
                orientation = value;

                // Layout is suspended so the three Dock changes below are applied together in one
                // pass rather than one after each assignment.
                SuspendLayout();

                // FixedPanel is read before any Dock changes, so it still reports the old
                // arrangement and the same panel stays fixed after the switch.
                if (value == Orientation.Vertical)
                {
                    if (FixedPanel == FixedPanel.Panel2)
                    {
                        // With Panel2 fixed, Panel1 fills the space while the splitter and Panel2
                        // dock to the right edge. Otherwise Panel1 and the splitter dock left and
                        // Panel2 fills.
                        Panel1.Dock = DockStyle.Fill;
                        Splitter.Dock = DockStyle.Right;
                        Panel2.Dock = DockStyle.Right;
                    }
                    else
                    {
                        Panel1.Dock = DockStyle.Left;
                        Splitter.Dock = DockStyle.Left;
                        Panel2.Dock = DockStyle.Fill;
                    }

                    // A vertical split places the panels side by side, so the splitter's thickness
                    // is its width.
                    Splitter.Width = 3;
                }
                else
                {
                    // A horizontal split stacks the panels top to bottom, so the same two layouts
                    // use Top and Bottom, and the splitter's thickness becomes its height.
                    if (FixedPanel == FixedPanel.Panel2)
                    {
                        Panel1.Dock = DockStyle.Fill;
                        Splitter.Dock = DockStyle.Bottom;
                        Panel2.Dock = DockStyle.Bottom;
                    }
                    else
                    {
                        Panel1.Dock = DockStyle.Top;
                        Splitter.Dock = DockStyle.Top;
                        Panel2.Dock = DockStyle.Fill;
                    }

                    Splitter.Height = 3;
                }

                ResumeLayout();
            }
        }

        /// <summary>
        /// Gets or sets SplitterDistance.
        /// </summary>
        public int SplitterDistance
        {
            // The distance is Panel1's extent along the split axis: its width when vertical, its
            // height when horizontal.
            get => Orientation == Orientation.Vertical ? Panel1.Width : Panel1.Height;
            set
            {
                // When Panel1 is fixed its size is set directly. Otherwise Panel2 is sized so that
                // exactly value pixels are left for the filling Panel1. Example: Width 300, value
                // 100 and splitter width 3 give Panel2.Width 197, and Panel1 fills the remaining
                // 100.
                if (Orientation == Orientation.Vertical)
                {
                    if (FixedPanel == FixedPanel.Panel1)
                        Panel1.Width = value;
                    else
                        Panel2.Width = Width - value - Splitter.Width;
                }
                else
                {
                    // Same rule for a horizontal split, using heights.
                    if (FixedPanel == FixedPanel.Panel1)
                        Panel1.Height = value;
                    else
                        Panel2.Height = Height - value - Splitter.Height;
                }
            }
        }

        /// <summary>
        /// Gets or sets Fixed Panel.
        /// </summary>
        public FixedPanel FixedPanel
        {
            // Derived from Panel1's Dock: if Panel1 fills, Panel2 is the fixed panel; any other
            // Panel1 dock reports Panel1.
            get => Panel1.Dock == DockStyle.Fill ? FixedPanel.Panel2 : FixedPanel.Panel1;
            set
            {
                // Any value other than Panel1 or Panel2 matches neither branch and leaves the
                // layout unchanged.
                if (value == FixedPanel.Panel1)
                {
                    Panel1.Dock = Orientation == Orientation.Vertical ? DockStyle.Left : DockStyle.Top;
                    // The splitter copies the fixed panel's dock so that it sits beside that panel
                    // and finds it as its resizable sibling.
                    Splitter.Dock = Panel1.Dock;
                    Panel2.Dock = DockStyle.Fill;
                    // The fixed panel moves to child index 2 and the filling one to index 0, which
                    // leaves the splitter at the middle index of the three.
                    Controls.SetChildIndex(Panel1, 2);
                    Controls.SetChildIndex(Panel2, 0);
                }
                else if (value == FixedPanel.Panel2)
                {
                    Panel2.Dock = Orientation == Orientation.Vertical ? DockStyle.Right : DockStyle.Bottom;
                    Splitter.Dock = Panel2.Dock;
                    Panel1.Dock = DockStyle.Fill;
                    Controls.SetChildIndex(Panel1, 0);
                    Controls.SetChildIndex(Panel2, 2);
                }
            }
        }

        /// <summary>
        /// Gets or sets false to show Panel1.
        /// </summary>
        public bool Panel1Collapsed
        {
            // Collapsed is the inverse of the panel's Visible flag. The setter also hides or shows
            // the splitter along with the panel.
            get => !Panel1.Visible;
            set
            {
                Panel1.Visible = !value;
                Splitter.Visible = !value;
            }
        }

        /// <summary>
        /// Gets or sets false to show Panel2.
        /// </summary>
        public bool Panel2Collapsed
        {
            get => !Panel2.Visible;
            set
            {
                Panel2.Visible = !value;
                Splitter.Visible = !value;
            }
        }

        /// <summary>
        /// Gets or sets splitter width.
        /// </summary>
        public int SplitterWidth
        {
            // The splitter's thickness is read along the split axis: width when vertical, height
            // when horizontal.
            get => Orientation == Orientation.Vertical ? Splitter.Width : Splitter.Height;
            set
            {
                if (Orientation == Orientation.Vertical)
                    Splitter.Width = value;
                else
                    Splitter.Height = value;
            }
        }

        /// <inheritdoc/>
        public override Drawing.Color BackColor 
        { 
            get => base.BackColor; 
            set 
            {
                base.BackColor = value; 
                // The splitter takes the container's back color.
                Splitter.BackColor = value;
            } 
        }


        #endregion

        #region Public Events

        /// <summary>
        /// SplitterMoved event.
        /// </summary>
        public event SplitterEventHandler SplitterMoved;

        /// <summary>Raises the <see cref="E:System.Windows.Forms.SplitContainer.SplitterMoved"/> event.</summary>
        /// <param name="e">A <see cref="T:System.Windows.Forms.SplitterEventArgs"/> that contains the event data. 
        /// </param>
        protected virtual void OnSplitterMoved(SplitterEventArgs e)
        {
            // Raised with the same args that arrived from the inner splitter.
            SplitterMoved?.Invoke(this, e);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Signals the object that initialization is starting.
        /// </summary>
        public void BeginInit()
        {
        }

        /// <summary>
        /// Signals the object that initialization is complete.
        /// </summary>
        public void EndInit()
        {
        }

        #endregion // Public Methods

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the SplitContainer class.
        /// </summary>
        public SplitContainer()
        {
            // The container's content is a WPF ContentControl, set before any children are added.
            SetContentControl(new ContentControl());


            Panel1 = new SplitterPanel();

            Splitter = new Splitter();
            Splitter.Width = 3;
            
            Panel2 = new SplitterPanel();

            // Children are added as Panel2, Splitter, Panel1, and the FixedPanel assignment below
            // puts them in its own index order.
            Controls.AddRange(new Control[] { Panel2, Splitter, Panel1 });
            // Orientation sets the docks first. FixedPanel then sets them again and fixes the
            // child order with Panel1 as the fixed panel.
            Orientation = Orientation.Vertical;
            FixedPanel = FixedPanel.Panel1;
            // Moves of the inner splitter are raised again through OnSplitterMoved, so handlers
            // receive this container as the sender.
            Splitter.SplitterMoved += (s, e) => OnSplitterMoved(e);
        }

        #endregion

    }
}
