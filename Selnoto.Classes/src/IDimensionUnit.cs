/*
 * Describes a coded dimension unit: flags for which of quantity, length, width, height and weight
 * apply, formula and format strings, and a HasDimensions query.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IDimensionUnit : IEntity
    {
        String Code { get; set; }
        
        String Description { get; set; }
        
        bool HasQuantity { get; set; }
        
        bool HasLength { get; set; }
        
        bool HasWidth { get; set; }
        
        bool HasHeight { get; set; }
        
        bool HasWeight { get; set; }
        
        String Formula { get; set; }
        
        String Format { get; set; }

        bool HasDimensions();
    }
}
