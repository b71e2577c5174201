using System;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Describes a quote takeoff factor.
    /// </summary>
    public interface IQuoteTakeoffFactor: IEntity
    {
        /// <summary>
        /// Gets or Sets the Description for the Quote Takeoff Factor
        /// </summary>
        String Description { get; set; }
        
        /// <summary>
        /// Gets or Sets the Factor for the Quote Takeoff Factor
        /// </summary>
        Double Factor { get; set; }
    }

    /// <summary>
    /// Describes a quote contract
    /// </summary>
    public interface IQuoteContract: IEntity
    {
        /// <summary>
        /// The quote this contract belongs to.
        /// </summary>
        QuoteLink Quote { get; set; }
        
        String Description { get; set; }
        
        /// <summary>
        /// IncTax is stored separately from ExTax and Tax; keep the three consistent.
        /// </summary>
        Double ExTax { get; set; }

        Double Tax { get; set; }

        Double IncTax { get; set; }
    }
}
