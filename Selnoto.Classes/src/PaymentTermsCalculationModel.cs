/*
 * Exposes a single settable Date for use as an expression model.
 */
using System;
using System.Runtime.CompilerServices;
using ObmeLor.Core;


namespace Selnoto.Classes;

public class PaymentTermsCalculationModel : IExpressionModel<DateTime>
{
    public DateTime Date { get; set; }
}
