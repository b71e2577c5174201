using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Amounts are converted using ExchangeRate.
    /// </summary>
    public interface IForeignCurrency
    {
        /// <summary>
        /// Gets or Sets the Code for the Currency
        /// </summary>
        String Code { get; set; }
        
        /// <summary>
        /// Gets or Sets the Description for the Currency
        /// </summary>
        String Description { get; set; }
        
        /// <summary>
        /// A currency identifier kept separate from Code.
        /// </summary>
        String Identifier { get; set; }
        
        /// <summary>
        /// Gets or Sets the ExchangeRate for the Currency
        /// </summary>
        Double ExchangeRate { get; set; }
        
        /// <summary>
        /// Gets or Sets the Active Flag for the Currency
        /// </summary>
        bool Active { get; set; }
    }
}
