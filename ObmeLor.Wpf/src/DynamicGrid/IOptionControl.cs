/*
 * Control whose value round-trips as a string, with an emptiness check.
 */
namespace ObmeLor.DynamicGrid
{
    public interface IOptionControl
    {
        string GetValue();

        void SetValue(string value);

        bool IsEmpty();
    }
}
