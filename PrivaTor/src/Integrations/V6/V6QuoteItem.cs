/*
 * A single quote item as a grid row. The attributes set each column's editor, caption, order and
 * visibility. The quote ID, number, prefix and suffix are hidden, and the string properties start
 * as "" rather than null.
 */
using ObmeLor.Core;

namespace PrivaTor.Integrations.V6;

public class V6QuoteItem : BaseObject
{
    /// <summary>
    /// The database key is kept on every row but never shown, and it is marked RequiredColumn.
    /// </summary>
    [IntegerEditor(Visible = Visible.Never)]
    [EditorSequence(1)]
    [RequiredColumn]
    public int ID { get; set; }

    [IntegerEditor(Visible = Visible.Auto)]
    [EditorSequence(2)]
    [Caption("Item")]
    public int ItemNumber { get; set; }

    [TextBoxEditor(Visible = Visible.Auto)]
    [Caption("Reference")]
    [EditorSequence(3)]
    public string CustRef { get; set; } = "";

    [TextBoxEditor(Visible = Visible.Auto)]
    [EditorSequence(4)]
    public string Description { get; set; } = "";

    [IntegerEditor(Visible = Visible.Auto)]
    [EditorSequence(5)]
    public int Quantity { get; set; }

    [IntegerEditor(Visible = Visible.Never)]
    [EditorSequence(5)]
    public int QuoteID { get; set; }

    [IntegerEditor(Visible = Visible.Never)]
    [EditorSequence(6)]
    public int QuoteNum { get; set; }

    [TextBoxEditor(Visible = Visible.Never)]
    [EditorSequence(7)]
    public string QuoteNumPrefix { get; set; } = "";

    [TextBoxEditor(Visible = Visible.Never)]
    [EditorSequence(8)]
    public string QuoteNumSuffix { get; set; } = "";
}
