/*
 * Handler signature for an OCR document's context menu opening, taking DocumentOCRContextMenuArgs.
 */
namespace PrivaTor
{
    public delegate void DocumentOCRContextMenuOpeningEvent(object sender, DocumentOCRContextMenuArgs args);
}
