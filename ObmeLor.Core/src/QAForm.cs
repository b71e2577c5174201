/*
 * Keeps the older QA form types compiling while pointing users at the digital form types that
 * replace them; the obsolete markers flagged as errors stop new code from using those classes.
 * QAQuestion remains a full entity. Its text setters call Set only when the value changes under
 * ordinal comparison. Changing Answer resets Parameters to a template for that answer type, and
 * ParseParameters turns that text back into a key-to-value map with the expected keys filled in.
 * The lookup classes set the columns, filter and sort used when records are picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core;

[System.Obsolete("Being Replaced with DigitalForm", true)]
public class QAForm : DigitalForm
{ }

[System.Obsolete("Being Replaced with DigitalFormLayout", true)]
public class QAFormLayout : DigitalFormLayout
{ }

/// <summary>
/// Unlike the other markers this one has no error flag, so references to it compile with a warning
/// instead of failing.
/// </summary>
[System.Obsolete("Being Replaced By DigitalFormLink")]
public class QAFormLink : DigitalFormLink
{

}

[System.Obsolete("Being Replaced with DigitalFormLookups", true)]
public class QAFormLookups : EntityLookup<QAForm>
{

    public override Columns<QAForm> DefineColumns()
    {

        return base.DefineColumns()
            .Add(X => X.Description)
            .Add(X => X.AppliesTo);

    }

    public override Filter<QAForm>? DefineFilter()
    {
        // No filter: every record is offered, sorted by Description ascending.
        return null;
    }

    public override SortOrder<QAForm>? DefineSortOrder()
    {
        return new SortOrder<QAForm>(X => X.Description, SortDirection.Ascending);
    }

}

[Caption("QA Checks")]
[UserTracking(typeof(DigitalForm))]
[Obsolete]
public class QAQuestion : Entity, IRemotable, IPersistent, ISequenceable, IOneToMany<DigitalForm>, ILicense<DigitalFormsLicense>
{
    private QAFormLink? _qAForm;

    [NullEditor]
    [Obsolete("Replaced with Form")]
    [ObsoleteProperty("Form")]
    public QAFormLink QAForm => this.InitializeField(ref _qAForm);

    private DigitalFormLink? _form;

    public DigitalFormLink Form => this.InitializeField(ref _form);

    private string? _section;

    [NullEditor]
    public string? Section
    {
        get => _section;
        set
        {
            // Set runs only when the text differs by ordinal comparison, so case-only edits count
            // as changes and an equal value leaves this setter doing nothing.
            if (!string.Equals(_section, value, StringComparison.Ordinal))
            {
                Set(ref _section, value);
            }
        }
    }

    private string? _code;

    [TextBoxEditor]
    public string? Code
    {
        get => _code;
        set
        {
            if (!string.Equals(_code, value, StringComparison.Ordinal))
            {
                Set(ref _code, value);
            }
        }
    }

    private string? _question;

    [TextBoxEditor]
    public string? Question
    {
        get => _question;
        set
        {
            if (!string.Equals(_question, value, StringComparison.Ordinal))
            {
                Set(ref _question, value);
            }
        }
    }

    private string? _description;

    [MemoEditor]
    public string? Description
    {
        get => _description;
        set
        {
            if (!string.Equals(_description, value, StringComparison.Ordinal))
            {
                Set(ref _description, value);
            }
        }
    }

    private QAAnswer _answer;

    [EnumLookupEditor(typeof(QAAnswer))]
    public QAAnswer Answer
    {
        get => _answer;
        set
        {
            if (_answer != value)
            {
                var before = _answer;
                _answer = value;
                // Passes the old and new values so DoPropertyChanged can react to the new answer
                // type.
                OnPropertyChanged(nameof(Answer), before, value);
            }
        }
    }

    private string? _parameters;

    [MemoEditor]
    public string? Parameters
    {
        get => _parameters;
        set
        {
            if (!string.Equals(_parameters, value, StringComparison.Ordinal))
            {
                Set(ref _parameters, value);
            }
        }
    }

    private bool _converted;

    [NullEditor]
    public bool Converted
    {
        get => _converted;
        set
        {
            if (_converted != value)
            {
                var before = _converted;
                _converted = value;
                OnPropertyChanged(nameof(Converted), before, value);
            }
        }
    }

    private long _sequence;

    [NullEditor]
    public long Sequence
    {
        get => _sequence;
        set
        {
            if (_sequence != value)
            {
                var before = _sequence;
                _sequence = value;
                OnPropertyChanged(nameof(Sequence), before, value);
            }
        }
    }

    public QAQuestion()
    {
        Answer = QAAnswer.Comment;
    }

    protected override void DoPropertyChanged(string name, object? before, object? after)
    {
        base.DoPropertyChanged(name, before, after);
        // Any change to Answer overwrites Parameters with a starter template for that type,
        // discarding what was there; types without one get an empty string.
        if (name.Equals(nameof(Answer)))
        {
            var answer = (QAAnswer)after!;
            if (answer == QAAnswer.Choice)
            {
                // Template lines follow the "Key: value" form that ParseParameters reads back.
                Parameters = "Options: Value 1, Value 2, Value 3\nColors: Green, Yellow, Red\nDefault: Value 1\n";
            }
            else if (answer == QAAnswer.Number)
            {
                Parameters = "Minimum: 0.0\nMaximum: 100.0\nDefault: 0.0\n";
            }
            else if (answer == QAAnswer.Text)
            {
                Parameters = "Default: \n";
            }
            else if (answer == QAAnswer.Combo)
            {
                Parameters = "Options: Value 1, Value 2, Value 3\nDefault: Value 1\n";
            }
            else
            {
                Parameters = "";
            }
        }
    }

    public Dictionary<string, string> ParseParameters()
    {
        var result = new Dictionary<string, string>();
        // Blank lines are dropped; a null Parameters yields an empty map before the required keys
        // are added.
        var paramLines = Parameters?.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        foreach (var paramLine in paramLines)
        {
            // Only the first colon separates key and value and the rest are rejoined, so "Time:
            // 10:30" gives key "Time" and value " 10:30" with its leading space kept.
            var split = paramLine.Split(':');
            if (split.Length > 1)
            {
                result[split[0]] = String.Join(":", split.Skip(1));
            }
            else if (split.Length == 1)
            {
                // A line with no colon becomes a key with an empty value.
                result[split[0]] = "";
            }
        }
        // Keys expected for the answer type are added as empty strings when absent so callers can
        // index them; e.g. a Number question with only "Minimum: 5" also gets empty Maximum and
        // Default.
        if (Answer == QAAnswer.Choice)
        {
            CheckParams(result, "Options", "Colors", "Default");
        }
        else if (Answer == QAAnswer.Number)
        {
            CheckParams(result, "Minimum", "Maximum", "Default");
        }
        else if (Answer == QAAnswer.Text)
        {
            CheckParams(result, "Default");
        }
        if (Answer == QAAnswer.Combo)
        {
            CheckParams(result, "Options", "Default");
        }
        return result;
    }

    private void CheckParams(Dictionary<string, string> result, params string[] keys)
    {
        foreach (var key in keys)
        {
            // Existing values are left alone; only absent keys are filled.
            if (!result.ContainsKey(key))
            {
                result[key] = "";
            }
        }
    }
}

[Obsolete]
public class QAQuestionLookups : EntityLookup<QAQuestion>
{

    public override Columns<QAQuestion> DefineColumns()
    {
        return base.DefineColumns()
            .Add(X => X.Question)
            .Add(X => X.Answer);

    }

    public override string FormatLookup(Dictionary<string, object?> values, IEnumerable<string> exclude)
    {
        // ID and Answer are excluded on top of the caller's list, so neither appears in the
        // formatted lookup text.
        return LookupFactory.DefaultFormatLookup(values, exclude.Concat(new[] { nameof(QAQuestion.ID), nameof(QAQuestion.Answer) }));
    }
    public override Filter<QAQuestion>? DefineFilter()
    {
        return null;
    }

    public override SortOrder<QAQuestion>? DefineSortOrder()
    {
        // Questions are listed in Sequence order.
        return new SortOrder<QAQuestion>(X => X.Sequence, SortDirection.Ascending);
    }

}
[System.Obsolete("Being Replaced with DigitalFormVariable", true)]
public class QAVariable : DigitalFormVariable
{
}
