/*
 * Defines a diagram symbol as a QuoteDiagramEntity carrying three editable values: a vector
 * document link, a port list kept as a single string, and a kit link. Each setter follows the same
 * pattern: skip equal values, capture the old value, store the new one, then raise a change
 * notification with old and new.
 */
using System.Text.Json.Serialization;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class QuoteDiagramSymbol : QuoteDiagramEntity
{
    private VectorDocumentLink _Symbol;

    [EditorSequence(10)]
    public VectorDocumentLink Symbol
    {
        get { return GetValue(ref _Symbol); }
        set
        {
            // Returning early on an equal value means no change notification is raised when the
            // property is assigned the same link again.
            if (Equals(_Symbol, value)) return;
            // The old value is read before SetValue so that OnPropertyChanged receives both the
            // previous and the new value.
            var e = Symbol;
            SetValue(ref _Symbol, value);
            OnPropertyChanged(nameof(Symbol), e, Symbol);
        }
    }

    private string _Ports;
    
    /// <summary>
    /// Ports is stored as a plain string; the JsonEditor attribute names QuoteDiagramSymbolPort as
    /// the type its entries are edited as.
    /// </summary>
    [EditorSequence(11)]
    [JsonEditor(typeof(QuoteDiagramSymbolPort))]
    public string Ports 
    {
        get { return GetValue(ref _Ports); }
        set
        {
            if (Equals(_Ports, value)) return;
            var e = Ports;
            SetValue(ref _Ports, value);
            OnPropertyChanged(nameof(Ports), e, Ports);
        }
    }

    private KitLink _Kit;
    /// <summary>
    /// EditorSequence 10, 11 and 12 order Symbol, Ports and Kit in the editor.
    /// </summary>
    [EditorSequence(12)]
    public KitLink Kit
    {
        get { return GetValue(ref _Kit); }
        set
        {
            if (Equals(_Kit, value)) return;
            var e = Kit;
            SetValue(ref _Kit, value);
            OnPropertyChanged(nameof(Kit), e, Kit);
        }
    }

}
