/*
 * Holds an amount ex tax, a tax rate, the tax and the amount inc tax.
 */
namespace ObmeLor.Core;

public interface ITaxable
{
    double ExTax { get; set; }
    double TaxRate { get; set; }
    double Tax { get; set; }
    double IncTax { get; set; }
}
