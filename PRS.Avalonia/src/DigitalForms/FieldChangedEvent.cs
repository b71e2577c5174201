/*
 * Declares the argument-free notification delegate that digital-form fields raise when they
 * change.
 */
namespace PRS.Avalonia.DigitalForms;

internal delegate void FieldChangedEvent();
