/*
 * Declares equipment and equipment group contracts, each a code and description pair without
 * IEntity.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IEquipment
    {
        String Code { get; set; }
        
        String Description { get; set; }
    }
    
    public interface IEquipmentGroup
    {
        String Code { get; set; }
        
        String Description { get; set; }
    }
}
