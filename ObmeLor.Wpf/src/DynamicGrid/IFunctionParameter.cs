/*
 * Describes a named parameter whose type is given as a string, not a Type.
 */
namespace ObmeLor.DynamicGrid
{
    public interface IFunctionParameter
    {
        string Name { get; }

        string ParamType { get; }
    }
}
