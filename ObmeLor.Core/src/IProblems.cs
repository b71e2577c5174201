/*
 * Typed IProblems. Setting the untyped Problem casts the value and throws for anything that is not
 * a T.
 */
namespace ObmeLor.Core
{
    public interface IProblems<T> : IProblems where T : Problem
    {
        public T Problem { get; set; }
        IProblem IProblems.Problem { get => Problem; set => Problem = (T)value; }
    }
}
