using System.ComponentModel;
using System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a container control that lays out it's children in a grid.
    /// This control is used to create tabular layout.
    /// </summary>
    public class GridPanel : PanelBase
    {
        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GridPanel"/> class.
        /// </summary>
        public GridPanel()
        {
            SetPanel(new Grid());
        }

        #endregion Public Constructors
    }

    /// <summary>
    /// Represents a container control that lays out it's children in a stack,
    /// either horizontally or vertically.
    /// </summary>
    public class StackedPanel : PanelBase
    {
        #region Private Fields

        private StackPanel stackPanel;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether child controls are
        /// vertically stacked.
        /// </summary>
        [DefaultValue(true)]
        public bool Vertical
        {
            get => stackPanel.Orientation == Wpf.Controls.Orientation.Vertical;
            set => stackPanel.Orientation = value ? Wpf.Controls.Orientation.Vertical : Wpf.Controls.Orientation.Horizontal;
        }

        #endregion Public Properties

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="StackedPanel"/> class.
        /// </summary>
        public StackedPanel()
        {
            stackPanel = new StackPanel();
            SetPanel(stackPanel);
        }

        #endregion Public Constructors
    }

    /// <summary>
    /// Represents a container control that lays out it's children horizontally
    /// in the available width, and then wraps the remaining controls to the next line.
    /// </summary>
    public class WrappedPanel : PanelBase
    {
        #region Private Fields

        private WrapPanel wrapPanel;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WrappedPanel"/> class.
        /// </summary>
        public WrappedPanel()
        {
            wrapPanel = new WrapPanel();
            SetPanel(wrapPanel);
        }

        #endregion Public Constructors
    }

    /// <summary>
    /// Represents a container control that lays out it's children by docking
    /// one child on each of the edges in the available area, with the last child control
    /// filling all the remaining space.
    /// </summary>
    public class DockedPanel : PanelBase
    {
        #region Private Fields

        private DockPanel dockPanel;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets or sets the dock style of the <see cref="DockedPanel"/> control.
        /// </summary>
        [DefaultValue(DockStyle.None)]
        public DockStyle DockStyle
        {
            get;
            set;
        }

        #endregion Public Properties

        #region Internal Methods

        internal override void AddChild(Control child)
        {
            base.AddChild(child);
            if (DockStyle == DockStyle.Top)
            {
                DockPanel.SetDock(child.control, Wpf.Controls.Dock.Top);
            }
            else if (DockStyle == DockStyle.Bottom)
            {
                DockPanel.SetDock(child.control, Wpf.Controls.Dock.Bottom);
            }
            else if (DockStyle == DockStyle.Left)
            {
                DockPanel.SetDock(child.control, Wpf.Controls.Dock.Left);
            }
            else if (DockStyle == DockStyle.Right)
            {
                DockPanel.SetDock(child.control, Wpf.Controls.Dock.Right);
            }
        }

        #endregion Internal Methods

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DockedPanel"/> class.
        /// </summary>
        public DockedPanel()
        {
            dockPanel = new DockPanel();
            dockPanel.LastChildFill = true;
            SetPanel(dockPanel);
        }

        #endregion Public Constructors
    }
}
