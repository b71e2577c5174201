// Stands in for the Expressive expression library (not served here); hands on to NCalc (NCalcSync) to parse and evaluate.
namespace Expressive.Exceptions;

public class ParameterCountMismatchException : Exception
{
    public ParameterCountMismatchException(string message) : base(message)
    {
    }
}
