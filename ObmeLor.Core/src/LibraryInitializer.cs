/*
 * Defines an attribute with no members or settings, usable only as a marker.
 */
namespace ObmeLor.Core;

public class LibraryInitializer : Attribute
{
    public LibraryInitializer()
    {
        
    }
}
