/*
 * Describes one named port on a diagram symbol: a Name and an X/Y position. EditorSequence 1 to 3
 * puts them in that order in the editor, and each setter raises OnPropertyChanged with the old and
 * new value only when the value actually changes.
 */
using System.Text.Json.Serialization;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Entries of this type are what QuoteDiagramSymbol.Ports is edited as through its JsonEditor
/// attribute.
/// </summary>
public class QuoteDiagramSymbolPort : BaseObject
{
    private string _Name;

    [TextBoxEditor]
    [EditorSequence(1)]
    public string Name
    {
        get { return GetValue(ref _Name); }
        set
        {
            if (Equals(_Name, value)) return;
            var e = Name;
            SetValue(ref _Name, value);
            OnPropertyChanged(nameof(Name), e, Name);
        }
    }

    private double _X;

    [DoubleEditor]
    [EditorSequence(2)]

    public double X
    {
        get { return GetValue(ref _X); }
        set
        {
            // Doubles are compared with ==, so NaN never equals itself: assigning NaN while the
            // value is already NaN still stores it and raises a notification.
            if (_X == value) return;
            var e = X;
            SetValue(ref _X, value);
            OnPropertyChanged(nameof(X), e, X);
        }
    }

    private double _Y;
    
    [DoubleEditor]
    [EditorSequence(3)]
    public double Y
    {
        get { return GetValue(ref _Y); }
        set
        {
            // Same rule as X: an equal value returns before SetValue, so no notification is sent.
            if (_Y == value) return;
            var e = Y;
            SetValue(ref _Y, value);
            OnPropertyChanged(nameof(Y), e, Y);
        }
    }
}
