/*
 * Contract for option-style controls that hold a string value, with a settable background and an
 * emptiness check.
 */
using System;
using Avalonia.Media;

using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms
{
    interface IOptionControl
    {
        IBrush Background { get; set; }

        String GetValue();
        void SetValue(String value);
        bool IsEmpty();
    }
}
