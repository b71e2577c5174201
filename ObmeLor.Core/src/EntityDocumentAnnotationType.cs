/*
 * Nine annotation kinds. Freetext, Stamp_OK and the other trailing names are aliases for them.
 */
namespace ObmeLor.Core;

public enum EntityDocumentAnnotationType
{
    Line,
    Ellipse,
    Rectangle,
    Text,
    Ink,
    OKStamp,
    WarningStamp,
    ErrorStamp,
    Popup,
    Freetext = Text, Stamp_OK = OKStamp, Stamp_Warning = WarningStamp, Stamp_Error = ErrorStamp, Pop = Popup
}
