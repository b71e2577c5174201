using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.Design;

namespace System.Windows.Forms
{
    [DefaultEvent("CheckedChanged")]
    public class ToggleButtonBase : ButtonBase
    {
        #region Protected Properties

        /// <summary>
        /// Gets or sets control.
        /// </summary>
        protected new ToggleButton control { get; private set; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets whether the button was toggled.
        /// </summary>
        public bool Checked
        {
            // An indeterminate state reads as unchecked.
            get => control.IsChecked.GetValueOrDefault();
            set => control.IsChecked = value;
        }

        /// <inheritdoc/>
        public CheckState CheckState
        {
            get => control.IsChecked == true ? CheckState.Checked :
                       control.IsChecked == false ? CheckState.Unchecked : CheckState.Indeterminate;
            // Indeterminate maps to null, and the toggle shows that state only when ThreeState
            // allows it.
            set => control.IsChecked = value == CheckState.Checked ? true : value == CheckState.Unchecked ? false : null;
        }

        /// <summary>
        /// Gets or sets the location of the Checkbox.
        /// </summary>
        public ContentAlignment CheckAlign { get; set; }

        /// <summary>
        /// Gets or sets ThreeState.
        /// </summary>
        public bool ThreeState
        {
            get => control.IsThreeState;
            set => control.IsThreeState = value;
        }

        #endregion

        #region Public Events

        /// <summary>
        /// CheckedChanged event.
        /// </summary>
        public event EventHandler CheckedChanged;

        #endregion

        #region Protected Methods

        /// <summary>
        /// Raises the <see cref="CheckedChanged"/> event.
        /// </summary>
        /// <param name="e">Event params.</param>
        protected virtual void OnCheckedChanged(EventArgs e)
        {
            CheckedChanged?.Invoke(this, e);
        }

        #endregion Protected Methods

        #region Public Methods

        /// <summary>
        /// Select the control, toggles it.
        /// </summary>
        public override void Select() => Checked = true;

        #endregion
        #region Protected Methods
        /// <inheritdoc/>
        protected void SetControl(ToggleButton control)
        {
            // The base must be set up before the typed control is stored, because both fields
            // refer to the same toggle.
            base.SetControl(control);
            this.control = control;

            // CheckedChanged is raised only when Checked changes. A change into or out of the
            // indeterminate state raises it only when Checked changes with it.
            bool lastChecked = Checked;
            RoutedEventHandler raise = (sender, e) =>
            {
                if (Checked != lastChecked)
                {
                    lastChecked = Checked;
                    OnCheckedChanged(e);
                }
            };
            control.Checked += raise;
            control.Unchecked += raise;
            control.Indeterminate += raise;
            TextAlign = ContentAlignment.MiddleLeft;
        }
        #endregion
    }
}
