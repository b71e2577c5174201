/*
 * Declares CustomerDocument, an EntityDocument over CustomerLink with no members of its own; its
 * behaviour comes from the base class and attributes.
 */
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Customer>), CanEdit = typeof(CanEdit<Customer>), CanDelete = typeof(CanEdit<Customer>))]
    [UserTracking(typeof(Job))]
    public class CustomerDocument : EntityDocument<CustomerLink>, IManyToMany<Customer, Document>, ILicense<ProjectManagementLicense>
    {
    }

}
