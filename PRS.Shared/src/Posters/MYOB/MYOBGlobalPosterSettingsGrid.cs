using System.Linq;

using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Services;
using MYOB.AccountRight.SDK.Services.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Poster.MYOB;

namespace PRS.Shared.Posters.MYOB
{
    public class MYOBGlobalPosterSettingsGrid : DynamicItemsListGrid<MYOBGlobalPosterSettings>
    {
        protected override void DoAfterSave(IDynamicEditorForm editor, MYOBGlobalPosterSettings[] items)
        {
            base.DoAfterSave(editor, items);

            // If the company file or its credentials have changed, then discard entire connection
            if (items.Any(x => x.CompanyFile.HasOriginalValue(x => x.ID) ||
                               x.HasOriginalValue(x => x.CompanyFilePassword) ||
                               x.HasOriginalValue(x => x.CompanyFileUserID)))
            {
                //  This clears the connection, forcing a recalculation using new information.
                var connectionData = MYOBPosterEngine.GetConnectionDataOrNull();
                if (connectionData != null)
                    connectionData.CompanyFile = null;
            }
        }
    }
}
