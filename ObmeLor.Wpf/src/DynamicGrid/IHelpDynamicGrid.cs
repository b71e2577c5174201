/*
 * Lets a grid supply its help slug as a plain string.
 */
namespace ObmeLor.DynamicGrid
{
    public interface IHelpDynamicGrid
    {
        string HelpSlug();
    }
}
