/*
 * Records one pairing of a supplier with a contact, tagged with a contact type, as a many-to-many
 * join entity.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// View, edit and delete rights all come from contact permissions, with delete checked through the
/// contact edit rule.
/// </summary>
[EntitySecurity(CanView = typeof(CanView<Contact>), CanEdit = typeof(CanEdit<Contact>), CanDelete = typeof(CanEdit<Contact>))]
[UserTracking(typeof(Contact))]
public class SupplierContact : Entity, IRemotable, IPersistent, IManyToMany<Supplier, Contact>, ILicense<CoreLicense>
{
    /// <summary>
    /// The SetNull delete action is declared on both sides of the pairing: on the supplier here and
    /// on the contact below.
    /// </summary>
    [EntityRelationship(DeleteAction.SetNull)]
    public SupplierLink Supplier
    {
        get => GetValue<SupplierLink>(typeof(SupplierLink), ref _supplier, "Supplier");
        set => SetValue(typeof(SupplierLink), ref _supplier, "Supplier", value); 
    }
    
    [EntityRelationship(DeleteAction.SetNull)]
    public ContactLink Contact
    {
        get => GetValue<ContactLink>(typeof(ContactLink), ref _contact, "Contact");
        set => SetValue(typeof(ContactLink), ref _contact, "Contact", value); 
    }

    public ContactTypeLink Type
    {
        get => GetValue<ContactTypeLink>(typeof(ContactTypeLink), ref _type, "Type");
        set => SetValue(typeof(ContactTypeLink), ref _type, "Type", value);
    }

    private SupplierLink _supplier;
    private ContactLink _contact;
    private ContactTypeLink _type;
}
