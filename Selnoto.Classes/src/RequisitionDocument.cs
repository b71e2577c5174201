/*
 * Records each document attached to a requisition through a many-to-many link between Requisition
 * and Document.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Requisition))]
    [Obsolete("Replaced with PickingListDocument")]
    public class RequisitionDocument : EntityDocument<RequisitionLink>, IManyToMany<Requisition, Document>, ILicense<ProjectManagementLicense>
    {
    }
}
