/*
 * Generic base for a filled-in digital form attached to a parent entity, closed over the parent
 * type, its link type and the concrete form type itself. It holds the template link, the answers
 * as FormData and BlobData strings, lifecycle timestamps, the completing user and an auto-numbered
 * Number, and still carries QA members marked Obsolete. CreateDataModel closes
 * DigitalFormDataModel over the same types and picks its constructor by whether a parent entity is
 * given. FixedEntityForm and MovableEntityForm differ only in whether Parent carries NullEditor.
 * Setters ignore equal values and otherwise raise a change notification.
 */
using System;
using System.Linq.Expressions;

namespace ObmeLor.Core;

[Caption("Digital Forms")]
public abstract class
    BaseEntityForm<TParent, TParentLink, TThis> : Entity, IRemotable, IPersistent, ISequenceable, IStringAutoIncrement<TThis>,
        IEntityForm, IDigitalFormInstance<TParentLink>, ILicense<DigitalFormsLicense>
    where TParent : Entity
    where TParentLink : BaseObject, IEntityLink<TParent>, new()
    where TThis : BaseEntityForm<TParent, TParentLink, TThis>
{
    private string asq;
    private string asr ="";

    /// <summary>
    /// Each concrete form supplies its prefix; the other members point numbering at Number, format
    /// a counter of 42 as "000042" through {0:D6}, apply no filter and start at 1.
    /// </summary>
    public abstract string AutoIncrementPrefix();
    public Expression<Func<TThis, string>> AutoIncrementField() => x => x.Number;
    public virtual string AutoIncrementFormat() => "{0:D6}";
    public Filter<TThis>? AutoIncrementFilter() => null;
    public int AutoIncrementDefault() => 1;

    [EditorSequence(1)]
    [CodeEditor(Editable = Editable.Disabled)]
    public string Number
    {
        get => asq;
        set
        {
            // Ordinal comparison, as in every string setter here: a change only in letter case is
            // notified.
            if (string.Equals(asq, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = Number;
            asq = value;
            var newValue = Number;
            OnPropertyChanged(nameof(Number), oldValue, newValue);
        }
    }
    [EditorSequence(2)]
    public string Description
    {
        get => asr;
        set
        {
            if (string.Equals(asr, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = Description;
            asr = value;
            var newValue = Description;
            OnPropertyChanged(nameof(Description), oldValue, newValue);
        }
    }
    
    /// <summary>
    /// Obsolete without the error flag, so references still compile with a warning; QAData,
    /// QACompleted and Processed pass true, which makes any reference a compile error.
    /// </summary>
    [NullEditor]
    [Obsolete("Being Replaced by Form")]
    [ObsoleteProperty(nameof(Form))]
    public QAFormLink QAForm => InitializeField(ref _qAForm);

    /// <summary>
    /// Form shares EditorSequence 1 with Number and is marked for cascade deletion through
    /// EntityRelationship.
    /// </summary>
    [EditorSequence(1)]
    [EntityRelationship(DeleteAction.Cascade)]
    public DigitalFormLink Form => InitializeField(ref _form);

    [NullEditor]
    [Obsolete("Being Replaced by FormData", true)]
    public string QAData
    {
        get => ass;
        set
        {
            if (string.Equals(ass, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = QAData;
            ass = value;
            var newValue = QAData;
            OnPropertyChanged(nameof(QAData), oldValue, newValue);
        }
    }
    [NullEditor]
    public string FormData
    {
        get => ast;
        set
        {
            if (string.Equals(ast, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = FormData;
            ast = value;
            var newValue = FormData;
            OnPropertyChanged(nameof(FormData), oldValue, newValue);
        }
    }
    [NullEditor]
    public string BlobData
    {
        get => asu;
        set
        {
            if (string.Equals(asu, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = BlobData;
            asu = value;
            var newValue = BlobData;
            OnPropertyChanged(nameof(BlobData), oldValue, newValue);
        }
    }
    [Obsolete("Being Replaced by FormCompleted", true)]
    [NullEditor]
    public DateTime QACompleted
    {
        get => asv;
        set
        {
            if (DateTime.Equals(asv, value))
            {
                return;
            }

            var oldValue = QACompleted;
            asv = value;
            var newValue = QACompleted;
            OnPropertyChanged(nameof(QACompleted), oldValue, newValue);
        }
    }

    [DateTimeEditor]
    [EditorSequence(2)]
    [Caption("Started")]
    public DateTime FormStarted
    {
        get => asw;
        set
        {
            // DateTime.Equals compares ticks only, so changing Kind alone raises no notification;
            // this holds for all the timestamp setters.
            if (DateTime.Equals(asw, value))
            {
                return;
            }

            var oldValue = FormStarted;
            asw = value;
            var newValue = FormStarted;
            OnPropertyChanged(nameof(FormStarted), oldValue, newValue);
        }
    }
    [DateTimeEditor]
    [EditorSequence(3)]
    [Caption("Completed") ]
    public DateTime FormCompleted
    {
        get => asx;
        set
        {
            if (DateTime.Equals(asx, value))
            {
                return;
            }

            var oldValue = FormCompleted;
            asx = value;
            var newValue = FormCompleted;
            OnPropertyChanged(nameof(FormCompleted), oldValue, newValue);
        }
    }
    [DateTimeEditor]
    [EditorSequence(4)]
    [Caption("Processed")]
    public DateTime FormProcessed
    {
        get => asy;
        set
        {
            if (DateTime.Equals(asy, value))
            {
                return;
            }

            var oldValue = FormProcessed;
            asy = value;
            var newValue = FormProcessed;
            OnPropertyChanged(nameof(FormProcessed), oldValue, newValue);
        }
    }
    [DateTimeEditor]
    [EditorSequence(5)]
    [Caption("Cancelled")]
    public DateTime FormCancelled
    {
        get => asz;
        set
        {
            if (DateTime.Equals(asz, value))
            {
                return;
            }

            var oldValue = FormCancelled;
            asz = value;
            var newValue = FormCancelled;
            OnPropertyChanged(nameof(FormCancelled), oldValue, newValue);
        }
    }
    
    [Obsolete("Being Replaced by FormCompletedBy")]
    [ObsoleteProperty(nameof(FormCompletedBy))]
    [NullEditor]
    public UserLink QACompletedBy => InitializeField(ref _qACompletedBy);
    [EditorSequence(3)]
    [Caption("User")]
    public UserLink FormCompletedBy => InitializeField(ref _formCompletedBy);
    [Obsolete("Replaced with Status", true)]
    [NullEditor]
    public bool Processed
    {
        get => ata;
        set
        {
            if (ata == value)
            {
                return;
            }

            var oldValue = Processed;
            ata = value;
            var newValue = Processed;
            OnPropertyChanged(nameof(Processed), oldValue, newValue);
        }
    }
    [NullEditor]
    public Location Location => InitializeField(ref _location);

    /// <summary>
    /// Closes DigitalFormDataModel over TParent, TParentLink and the runtime type from GetType, so
    /// a subclass gets a model typed for itself rather than for this base.
    /// </summary>
    public IDigitalFormDataModel CreateDataModel(DigitalFormVariable[] variables, Entity? parent = null)
    {
        var type = typeof(DigitalFormDataModel<,,>).MakeGenericType(typeof(TParent), typeof(TParentLink), GetType());

        // Generic EntityForms have a parent, which is used in expressions.
        // Non-Generic forms do not, so we need to call a different constructor.
        if (parent != null)
        {
            // Passes the parent entity and this instance; the result is null if the created object
            // does not implement IDigitalFormDataModel.
            return Activator.CreateInstance(type, parent, this, variables) as IDigitalFormDataModel;
        }
        else
        {
            // Passes only the Guid IDs of Parent and this form, which selects a different
            // constructor by argument types.
            return Activator.CreateInstance(type, Parent.ID, ID, variables) as IDigitalFormDataModel;
        }
    }

    /// <summary>
    /// Reads through the abstract Parent, so the result depends on the subclass's link.
    /// </summary>
    public Guid ParentID()
    {
        return Parent.ID;
    }

    public Type ParentType()
    {
        return typeof(TParent);
    }

    /// <summary>
    /// Starts at TimeSpan.Zero through the field initializer.
    /// </summary>
    [DurationEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
    public TimeSpan FormOpen
    {
        get => atb;
        set
        {
            if (TimeSpan.Equals(atb, value))
            {
                return;
            }

            var oldValue = FormOpen;
            atb = value;
            var newValue = FormOpen;
            OnPropertyChanged(nameof(FormOpen), oldValue, newValue);
        }
    }

    [NullEditor]
    public long Sequence
    {
        get => atc;
        set
        {
            if (atc == value)
            {
                return;
            }

            var oldValue = Sequence;
            atc = value;
            var newValue = Sequence;
            OnPropertyChanged(nameof(Sequence), oldValue, newValue);
        }
    }

    /// <summary>
    /// Each subclass supplies Parent; ParentID and CreateDataModel both read it.
    /// </summary>
    public abstract TParentLink Parent { get; }
    private QAFormLink _qAForm;
    private DigitalFormLink _form;
    private string ass;
    private string ast;
    private string asu;
    private DateTime asv;
    /// <summary>
    /// FormStarted is set to DateTime.MinValue explicitly; the other timestamps get the same value
    /// as their default.
    /// </summary>
    private DateTime asw = DateTime.MinValue;
    private DateTime asx;
    private DateTime asy;
    private DateTime asz;
    private UserLink _qACompletedBy;
    private UserLink _formCompletedBy;
    private bool ata;
    private Location _location;
    private TimeSpan atb = TimeSpan.Zero;
    private long atc;
}

/// <summary>
/// Parent is marked NullEditor and cascade-deleted; nameof(TParentLink) passes the literal text
/// "TParentLink", the type parameter's name, to InitializeField for every closed type.
/// </summary>
public abstract class FixedEntityForm<TParent, TParentLink, TThis> : BaseEntityForm<TParent, TParentLink, TThis>
    where TParent : Entity
    where TParentLink : BaseObject, IEntityLink<TParent>, new()
    where TThis : BaseEntityForm<TParent, TParentLink, TThis>
{
    [NullEditor]
    [EntityRelationship(DeleteAction.Cascade)]
    public override TParentLink Parent => InitializeField(ref _tParentLink, nameof(TParentLink));
    private TParentLink _tParentLink;
}

/// <summary>
/// Same as FixedEntityForm except Parent has no NullEditor attribute.
/// </summary>
public abstract class MovableEntityForm<TParent, TParentLink, TThis> : BaseEntityForm<TParent, TParentLink, TThis>
    where TParent : Entity
    where TParentLink : BaseObject, IEntityLink<TParent>, new()
    where TThis : BaseEntityForm<TParent, TParentLink, TThis>
{
    [EntityRelationship(DeleteAction.Cascade)]
    public override TParentLink Parent => InitializeField(ref _tParentLink, nameof(TParentLink));
    private TParentLink _tParentLink;
}
