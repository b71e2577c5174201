/*
 * Wraps a WPF TabItem as a page whose Text is the tab header. Position and size setters are
 * ignored. DisplayRectangle reports the measured content container in pixels, scaled by DpiScale,
 * and falls back to the base value until the container has a width. Each resize of the container
 * queues a refresh of the page and every control inside it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Design;
using Color = System.Drawing.Color;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents panel of the tabcontrol.
    /// </summary>
    [ToolboxItemFilter("System.Windows.Forms", ToolboxItemFilterType.Allow)]
    [Designer(DesignerConsts.TabPageDesignerAssemblyName)]
    [DefaultProperty("Text")]
    public class TabPage : ContainerControl
    {
        #region Protected Properties

        /// <summary>
        /// Gets the control representing the tab page.
        /// </summary>
        protected new System.Windows.Controls.TabItem control { get; }
        #endregion

        #region Public Properties

        /// <inheritdoc/>
        public override string Text 
        { 
            // Returns null when no header is set, and otherwise the header's string form.
            get => control.Header?.ToString(); 
            set
            {
                control.Header = value;
            }      
        }

        /// <summary>
        /// Gets or sets whether to use visual style for back color.
        /// </summary>
        public bool UseVisualStyleBackColor { get; set; }

        #endregion

        #region Protected Methods

        /// <inheritdoc/>
        protected override void SetControlLeft(int value)
        {
        }

        /// <inheritdoc/>
        protected override void SetControlTop(int value)
        {
        }

        /// <inheritdoc/>
        protected override void SetControlWidth(int value)
        {
        }

        /// <inheritdoc/>
        protected override void SetControlHeight(int value)
        {
        }

        #endregion

        #region Public Properties

        /// <inheritdoc/>
        public override Rectangle DisplayRectangle => container.ActualWidth == 0 ? base.DisplayRectangle :
            new Rectangle(0, 0, (int)(container.ActualWidth * DpiScale), (int)(container.ActualHeight * DpiScale));
        #endregion
        /// <summary>
        /// Pre-order walk: the action runs on a control before the method recurses into each of its
        /// children.
        /// </summary>
        private void EnumControls(Control control, Action<Control> action)
        {
            action(control);
            foreach (Control subcontrol in control.Controls)
                EnumControls(subcontrol, action);
        }

        #region Public Constructors

        /// <summary>
        /// Creates an instance of the <see cref="TabPage"/> control.
        /// </summary>
        public TabPage()
        {
            control = new System.Windows.Controls.TabItem();
            SetContentControl(control);
            control.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            control.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            // Size_Changed is detached from the TabItem's SizeChanged and is called instead from
            // the container's SizeChanged handler below.
            this.control.SizeChanged -= Size_Changed;

            this.container.SizeChanged += (s, e) =>
            {
                // The refresh is queued on the dispatcher rather than run inline, so it happens
                // after the current size change has been handled. Size_Changed itself runs
                // immediately.
                container.Dispatcher.InvokeAsync(() => EnumControls(this, (Control c) => c.Refresh()));
                Size_Changed(s, e);};
        }
        #endregion
    }
}
