/*
 * A named constant whose value is returned as an object.
 */
namespace ObmeLor.Core;

public interface IExpressionConstant
{
    string Name { get; set; }

    object GetValue();
}
