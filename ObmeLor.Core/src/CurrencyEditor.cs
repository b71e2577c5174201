/*
 * Numeric editor for money values, with optional buttons and an optional currency symbol.
 */
namespace ObmeLor.Core;

public class CurrencyEditor : NumericEditor, IButtonEditor
{
    public CurrencyEditor(int digits) : base(digits)
    {
        Buttons = new EditorButton[0];
        // The format follows the digit count, so the default of two digits gives "C2".
        Format = "C" + digits;
    }

    public CurrencyEditor() :this(2) { }

    public string? CurrencySymbol { get; set; }
    
    public EditorButton[] Buttons { get; set; }
    
    protected override BaseEditor DoClone()
    {
        // The clone shares the same Buttons array as this editor.
        return new CurrencyEditor(Digits) {Buttons = Buttons, CurrencySymbol = CurrencySymbol};
    }
}
