/*
 * Marks a type that carries a settable long Sequence number.
 */
namespace ObmeLor.Core;

public interface ISequenceable
{
    long Sequence { get; set; }
}
