/*
 * Links picking lists to documents. Viewing requires view rights on PickingList, while editing or
 * deleting requires edit rights on PickingList.
 */
using ObmeLor.Core;
using System.Linq.Expressions;



namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<PickingList>), CanEdit = typeof(CanEdit<PickingList>), CanDelete = typeof(CanEdit<PickingList>))]
    [UserTracking(typeof(PickingList))]
    public class PickingListDocument : EntityDocument<PickingListLink>, IManyToMany<PickingList, Document>, ILicense<ProjectManagementLicense>
    {
    }


}
