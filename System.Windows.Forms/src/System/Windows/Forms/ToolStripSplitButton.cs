/*
 * Wraps a custom split button: a click on the main part raises ButtonClick, and a click on the
 * split part shows the drop-down.
 */
using CCControls = FastReport.CustomControls;

namespace System.Windows.Forms
{
    public class ToolStripSplitButton : ToolStripDropDownButtonBase
    {
        private CCControls.ToolStripSplitButton button;

        public event EventHandler ButtonClick;
        protected virtual void OnButtonClick(EventArgs e)
        {
            ButtonClick?.Invoke(this, e);
        }

        public ToolStripSplitButton()
        {
            button = new CCControls.ToolStripSplitButton();
            SetButton(button);

            button.Click += (s, e) =>
            {
                OnButtonClick(EventArgs.Empty);
            };
            button.SplitButtonClick += (s, e) =>
            {
                // Showing is skipped while the drop-down is already visible, so repeated split
                // clicks do not reopen it.
                if (!DropDown.Visible)
                    DropDown.Show(this);
            };
        }
    }
}
