/*
 * Declares a postable tax code entity with code, description and a numeric rate.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface ITaxCode: IEntity, IPostableFragment
    {
        String Code { get; set; }
        
        String Description { get; set; }
        
        Double Rate { get; set; }
    }
}
