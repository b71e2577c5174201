/*
 * Stores one annotation on a page of an entity document. It refers to the document by a bare Guid
 * rather than a link object and carries an annotation type and a Data string.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Core;

[UserTracking(typeof(User))]
public class EntityDocumentAnnotation : Entity, IPersistent, IRemotable, ILicense<CoreLicense>
{
    public Guid EntityDocument
    {
        get => field;
        set
        {
            if (field != value)
                OnPropertyChanged(nameof(EntityDocument), field, field = value);
        }
    }

    public int Page
    {
        get => field;
        set
        {
            if (field != value)
                OnPropertyChanged(nameof(Page), field, field = value);
        }
    }

    public EntityDocumentAnnotationType Type
    {
        get => field;
        set
        {
            if (field != value)
                OnPropertyChanged(nameof(Type), field, field = value);
        }
    }

    /// <summary>
    /// Data starts as an empty string. != compares the text ordinally, so assigning an equal string
    /// raises no notification.
    /// </summary>
    public string Data
    {
        get => field;
        set
        {
            if (field != value)
                OnPropertyChanged(nameof(Data), field, field = value);
        }
    } = "";
}
