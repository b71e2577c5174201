/*
 * Flag set of scan targets where each member is a single bit, so several modes combine with
 * bitwise OR.
 */
using System;

namespace PRS.Avalonia.Components;
[Flags]
public enum ScannerMode
{
    None = 0,
    
    Equipment = 1,
    Delivery = 2,
    Setout = 4,
    ManufacturingPacket = 8,
    Product = 16,
    Location = 32,
    
    /// <summary>
    /// The sum 1+2+4+8+16+32 = 63 sets every single-target bit at once.
    /// </summary>
    All = 1 + 2 + 4 + 8 + 16 + 32
}
