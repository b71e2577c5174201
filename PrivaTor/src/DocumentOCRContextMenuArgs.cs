/*
 * Event data carrying a context menu and a piece of text, both set only by the constructor.
 */
namespace PrivaTor
{
    using System;
    using System.Windows.Controls;

    public class DocumentOCRContextMenuArgs : EventArgs
    {
        public DocumentOCRContextMenuArgs(ContextMenu menu, string text)
        {
            Menu = menu;
            Text = text;
        }

        public ContextMenu Menu { get; private set; }

        public string Text { get; private set; }
    }
}
