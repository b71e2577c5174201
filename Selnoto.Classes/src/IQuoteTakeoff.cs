/*
 * Describes a quote takeoff entity by description, takeoff dimensions and a linked factor.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IQuoteTakeoff: IEntity
    {
        String Description { get; set; }
        
        QuoteTakeOffDimensions Dimensions { get; set; }

        QuoteTakeOffFactorLink Factor { get; set; }
    }
}
