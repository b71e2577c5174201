/*
 * Declares a quote design entity with description and numeric Size, and a design section entity
 * holding a description.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    
    public interface IQuoteDesign: IEntity
    {
        String Description { get; set; }
        
        Double Size { get; set; }
    }
    
    public interface IQuoteDesignSection: IEntity
    {
        String Description { get; set; }
    }
}
