/*
 * Sequence kinds numbered 0 to 2; Positive and Sequence both alias Link.
 */
namespace Selnoto.Classes
{
    public enum SequenceType
    {
        None = 0,
        Link = 1,
        Consolidate = 2,        
        Positive = Link, Sequence = Link
    }
}
