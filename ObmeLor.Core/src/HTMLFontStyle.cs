/*
 * Four font styles, with Regular as 0. This is not a flags enum, so Bold | Italic gives 3, which
 * is Underline.
 */
using System.Runtime;

namespace ObmeLor.Core;

public enum HTMLFontStyle
{
    Regular,
    Bold,
    Italic,
    Underline
}
