/*
 * Holds one report parameter: its source, a value and a comment.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class V6ReportParameter
{
    public V6ReportParameterSource Source { get; set; }
    /// <summary>
    /// Value and Comment start as empty strings rather than null.
    /// </summary>
    public string Value { get; set; } = "";
    public string Comment { get; set; } = "";
}
