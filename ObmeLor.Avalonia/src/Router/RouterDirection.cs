/*
 * Whether a router navigation moves forward or backward.
 */
namespace ObmeLor.Avalonia.Router;

public enum RouterDirection
{
    Forward,
    Backward,
}
