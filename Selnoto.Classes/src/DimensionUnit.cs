/*
 * Defines an editable dimension unit: a code and description, five flags for which measurements
 * apply (quantity, length, width, height, weight), a Formula expression for a numeric value, a
 * Format expression for a display string, and a C# Conversion script. Every property setter
 * returns early when the value is unchanged. Otherwise it stores the value and raises
 * OnPropertyChanged with the old and new values, both read through the getter. Validate
 * test-evaluates both expressions. The nested generator offers the expression editors only the
 * variables that every selected unit enables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes;

public abstract class DimensionUnit : Entity, IRemotable, IPersistent, ISequenceable, IDimensionUnit
{
    [UniqueCodeEditor, EditorSequence(1)]
    public virtual string Code
    {
        get => GetValue<string>();
        set
        {
            // Ordinal comparison, so a change in letter case alone still counts as a change and is
            // stored and announced.
            if (string.Equals(Code,value, StringComparison.Ordinal))
                return;

            // Old and new are both read through the getter, so the notification carries what the
            // store holds after SetValue rather than the raw argument.
            var old = Code;
            SetValue<string>(value);
            var @new = Code;
            OnPropertyChanged(nameof(Code), old, @new);
        }
    }
    
    [TextBoxEditor, EditorSequence(2)]
    public virtual string Description
    {
        get => GetValue<string>();
        set
        {
            if (string.Equals(Description,value, StringComparison.Ordinal))
                return;

            var old = Description;
            SetValue<string>(value);
            var @new = Description;
            OnPropertyChanged(nameof(Description), old, @new);
        }
    }
    
    [CheckBoxEditor, EditorSequence(3)]
    public virtual bool HasQuantity
    {
        get => GetValue<bool>();
        set
        {
            if (HasQuantity == value)
                return;

            var old = HasQuantity;
            SetValue<bool>(value);
            var @new = HasQuantity;
            OnPropertyChanged(nameof(HasQuantity), old, @new);
        }
    }

    [CheckBoxEditor, EditorSequence(4)]
    public virtual bool HasLength
    {
        get => GetValue<bool>();
        set
        {
            if (HasLength == value)
                return;

            var old = HasLength;
            SetValue<bool>(value);
            var @new = HasLength;
            OnPropertyChanged(nameof(HasLength), old, @new);
        }
    }

    [CheckBoxEditor, EditorSequence(5)]
    public virtual bool HasWidth
    {
        get => GetValue<bool>();
        set
        {
            if (HasWidth == value)
                return;

            var old = HasWidth;
            SetValue<bool>(value);
            var @new = HasWidth;
            OnPropertyChanged(nameof(HasWidth), old, @new);
        }
    }

    [CheckBoxEditor, EditorSequence(6)]
    public virtual bool HasHeight
    {
        get => GetValue<bool>();
        set
        {
            if (HasHeight == value)
                return;

            var old = HasHeight;
            SetValue<bool>(value);
            var @new = HasHeight;
            OnPropertyChanged(nameof(HasHeight), old, @new);
        }
    }

    [CheckBoxEditor, EditorSequence(7)]
    public virtual bool HasWeight
    {
        get => GetValue<bool>();
        set
        {
            if (HasWeight == value)
                return;

            var old = HasWeight;
            SetValue<bool>(value);
            var @new = HasWeight;
            OnPropertyChanged(nameof(HasWeight), old, @new);
        }
    }

    /// <summary>
    /// Numeric expression over the measurement variables; DimensionsExpressionModelGenerator below
    /// decides which variable names its editor offers.
    /// </summary>
    [ExpressionEditor(null, typeof(DimensionsExpressionModelGenerator))]
    [EditorSequence(8)]
    public virtual string Formula {
        get => GetValue<string>();
        set
        {
            if (string.Equals(Formula,value, StringComparison.Ordinal))
                return;

            var old = Formula;
            SetValue<string>(value);
            var @new = Formula;
            OnPropertyChanged(nameof(Formula), old, @new);
        }
    }
    
    /// <summary>
    /// Also an expression, but meant to yield text; the constructor's default is a quoted string
    /// literal rather than a bare word.
    /// </summary>
    [ExpressionEditor(null, typeof(DimensionsExpressionModelGenerator))]
    [EditorSequence(9)]
    public virtual string Format
    {
        get => GetValue<string>();
        set
        {
            if (string.Equals(Format,value, StringComparison.Ordinal))
                return;

            var old = Format;
            SetValue<string>(value);
            var @new = Format;
            OnPropertyChanged(nameof(Format), old, @new);
        }
    }
    
    /// <summary>
    /// Held as C# script source; DefaultConvertDimensionsScript builds a template defining the
    /// method named by ConvertDimensionsMethodName.
    /// </summary>
    [ScriptEditor(SyntaxLanguage.CS), EditorSequence(10)]
    public virtual string Conversion
    {
        get => GetValue<string>();
        set
        {
            if (string.Equals(Conversion,value, StringComparison.Ordinal))
                return;

            var old = Conversion;
            SetValue<string>(value);
            var @new = Conversion;
            OnPropertyChanged(nameof(Conversion), old, @new);
        }
    }
    

    [NullEditor]
    public long Sequence
    {
        get => GetValue<long>();
        set
        {
            if (Sequence == value)
                return;

            var old = Sequence;
            SetValue<long>(value);
            var @new = Sequence;
            OnPropertyChanged(nameof(Sequence), old, @new);
        }
    }

    /// <summary>
    /// True when at least one of the five measurement flags is set; a unit with all five cleared
    /// has no dimensions.
    /// </summary>
    public bool HasDimensions()
    {
        return HasHeight || HasWidth || HasLength || HasWeight || HasQuantity;
    }

    /// <summary>
    /// One place for the script method name, so the generated template and any caller of this
    /// method agree on it.
    /// </summary>
    public static string ConvertDimensionsMethodName()
    {
        return "ConvertDimensions";
    }
    
    /// <summary>
    /// Interpolated verbatim string: doubled braces come out as single literal braces, and nameof
    /// keeps the namespace, interface and helper names in step with the code. The commented example
    /// splits a pack into singles: with Dimensions.Quantity 12, Quantity is multiplied by 12, Cost
    /// divided by 12 and the pack quantity reset to 1.
    /// </summary>
    public static string DefaultConvertDimensionsScript()
    {
        return   @$"using {nameof(Selnoto)}.{nameof(Classes)};

public class Module
{{
    public double Quantity {{ get; set; }}
    public double Cost {{ get; set; }}
    public {nameof(IDimensions)} Dimensions {{ get; set; }}

    public bool {ConvertDimensionsMethodName()}()
    {{
        // Update Dimensions and Quantity here
        // eg. the following will explode a pack into its component parts:
        // 
        // var qty = Dimensions.Quantity;
        // if (qty.{nameof(CoreUtils.IsEffectivelyEqual)}(0.0))
        //     return false;
        // 
        // Dimensions.Quantity = 1;
        // Quantity *= qty;
        // Cost /= qty;
        // return true;
    }}
}}
";
    }
    
    /// <summary>
    /// Both expressions are always tried, so a bad Formula does not hide a bad Format; each failure
    /// adds one message and makes the result false. Every variable is bound to 1.0f and the results
    /// are discarded, so this only proves the expressions evaluate, not the type or range of what
    /// they return.
    /// </summary>
    public bool Validate(List<string> errors)
    {
        var pass = true;
        var variables = new Dictionary<string, object>
        {
            { "Quantity", 1.0f },
            { "Length", 1.0f },
            { "Width", 1.0f },
            { "Height", 1.0f },
            { "Weight", 1.0f },
        };
        try
        {
            _ = new CoreExpression(Formula).Evaluate(variables);
            pass = true;
        }
        catch (Exception e)
        {
            // Messages start with the unit's Code, so several units can report into one shared
            // error list.
            errors.Add($"{Code}: Formula [{Formula}] =>  {e.Message}");
            pass = false;
        }   
        
        try
        {
            _ = new CoreExpression(Format).Evaluate(variables);
        }
        catch (Exception e)
        {
            errors.Add($"{Code}: Format [{Format}] =>  {e.Message}");
            pass = false;
        }   
        
        return pass;
    }

    public override string ToString()
    {
        return $"(ProductDimensionUnit: {Code})";
    }

    /// <summary>
    /// New units start with a constant Formula of 1, a Format yielding the fixed text EACH, and an
    /// empty Conversion.
    /// </summary>
    protected DimensionUnit()
    {
        Conversion = "";
        Format = "\"EACH\"";
        Formula = "1";
    }

    /// <summary>
    /// A variable name is offered only if every selected IDimensionUnit enables it; items that are
    /// not IDimensionUnit are dropped first. If none remain, All is true on the empty sequence and
    /// all five names are offered. Example: one unit with length and width plus one with length
    /// only gives just Length.
    /// </summary>
    class DimensionsExpressionModelGenerator: IExpressionModelGenerator
    {
        public List<string> GetVariables(object[] items)
        {
            var dimUnits = items.Select(x => x as IDimensionUnit)
                .Where(x => x != null)
                .Cast<IDimensionUnit>();
            var variables = new List<string>();
            if(dimUnits.All(x => x.HasQuantity))
                variables.Add("Quantity");
            if(dimUnits.All(x => x.HasLength))
                variables.Add("Length");
            if(dimUnits.All(x => x.HasWidth))
                variables.Add("Width");
            if(dimUnits.All(x => x.HasHeight))
                variables.Add("Height");
            if(dimUnits.All(x => x.HasWeight))
                variables.Add("Weight");
            return variables;
        }
    }
}
