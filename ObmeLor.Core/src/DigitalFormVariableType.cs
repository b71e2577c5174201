/*
 * Eleven variable kinds, from plain values up to signature pads, embedded images and multiple
 * images.
 */
namespace ObmeLor.Core;

public enum DigitalFormVariableType
{
    String,
    Boolean,
    Integer,
    Double,
    Date,
    Time,
    Choice,
    Lookup,
    SignaturePad,
    EmbeddedImage,
    MultiImage,
}
