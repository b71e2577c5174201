/*
 * URL editor that is optional by default; cloning creates a fresh default instance.
 */
namespace ObmeLor.Core
{
    public class URLEditor : BaseEditor
    {
        public URLEditor()
        {
            Visible = Visible.Optional;
        }

        protected override BaseEditor DoClone() => new URLEditor();
    }
}
