/*
 * Lists WebDocument records in a data grid with add, edit and delete switched on, and shows each
 * document's file name beside the standard columns.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PRSServer.Forms.WebStyles
{
    public class WebDocumentGrid : DynamicDataGrid<WebDocument>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
        }

        protected override DynamicGridColumns LoadColumns()
        {
            var result = base.LoadColumns();
            // The column reads the nested Document.FileName and is 200 wide.
            result.Add<WebDocument>(x => x.Document.FileName, 200, "Filename");
            return result;
        }
    }
}
