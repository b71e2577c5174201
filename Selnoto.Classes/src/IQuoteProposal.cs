/*
 * Describes a sequenceable, dated proposal for a quote with separately stored ex-tax, tax and
 * inc-tax amounts and a Default flag.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IQuoteProposal: IEntity, ISequenceable
    {
        QuoteLink Quote { get; set; }

        DateTime Date { get; set; }

        String Description { get; set; }

        Double ExTax { get; set; }

        Double Tax { get; set; }

        Double IncTax { get; set; }
        
        bool Default { get; set; }

    }
}
