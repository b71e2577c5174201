/*
 * Translates between the core Operator enum and the editor's FilterEditorOperator enum, with one
 * overload per direction chosen by the argument's type. The eighteen members the two switches
 * share map one to one, so converting an operator and converting it back returns the same member.
 * FilterEditorOperator.TagsContains has no core counterpart, and any value outside the listed
 * cases throws InvalidEnumException.
 */
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public static class FilterEditorOperators
{
    /// <summary>
    /// Every listed Operator has an editor equivalent, so this direction never returns null; an
    /// unlisted value, such as an undefined integer cast to Operator, throws.
    /// </summary>
    public static FilterEditorOperator Convert(Operator op)
    {
        return op switch
        {
            Operator.EqualTo => FilterEditorOperator.IsEqualTo,
            Operator.NotEqualTo => FilterEditorOperator.IsNotEqualTo,
            Operator.GreaterThan => FilterEditorOperator.IsGreaterThan,
            Operator.GreaterThanOrEqualTo => FilterEditorOperator.IsGreaterThanOrEqualTo,
            Operator.LessThan => FilterEditorOperator.IsLessThan,
            Operator.LessThanOrEqualTo => FilterEditorOperator.IsLessThanOrEqualTo,
            Operator.BeginsWith => FilterEditorOperator.BeginsWith,
            Operator.Contains => FilterEditorOperator.Contains,
            Operator.EndsWith => FilterEditorOperator.EndsWith,
            Operator.InList => FilterEditorOperator.InList,
            Operator.NotInList => FilterEditorOperator.NotInList,
            Operator.InQuery => FilterEditorOperator.InQuery,
            Operator.All => FilterEditorOperator.All,
            Operator.None => FilterEditorOperator.None,
            Operator.NotInQuery => FilterEditorOperator.NotInQuery,
            Operator.Regex => FilterEditorOperator.Regex,
            Operator.Resembles => FilterEditorOperator.Resembles,
            Operator.Not => FilterEditorOperator.Not,
            _ => throw new InvalidEnumException<Operator>(op)
        };
    }

    /// <summary>
    /// The result is nullable because TagsContains yields null, so callers must handle a filter the
    /// core operators cannot express; for example, FilterEditorOperator.Contains gives
    /// Operator.Contains, while TagsContains gives null.
    /// </summary>
    public static Operator? Convert(FilterEditorOperator op)
    {
        return op switch
        {
            FilterEditorOperator.IsEqualTo => Operator.EqualTo,
            FilterEditorOperator.IsNotEqualTo => Operator.NotEqualTo,
            FilterEditorOperator.IsGreaterThan => Operator.GreaterThan,
            FilterEditorOperator.IsGreaterThanOrEqualTo => Operator.GreaterThanOrEqualTo,
            FilterEditorOperator.IsLessThan => Operator.LessThan,
            FilterEditorOperator.IsLessThanOrEqualTo => Operator.LessThanOrEqualTo,
            FilterEditorOperator.BeginsWith => Operator.BeginsWith,
            FilterEditorOperator.Contains => Operator.Contains,
            FilterEditorOperator.EndsWith => Operator.EndsWith,
            FilterEditorOperator.InList => Operator.InList,
            FilterEditorOperator.NotInList => Operator.NotInList,
            FilterEditorOperator.InQuery => Operator.InQuery,
            FilterEditorOperator.All => Operator.All,
            FilterEditorOperator.None => Operator.None,
            FilterEditorOperator.NotInQuery => Operator.NotInQuery,
            FilterEditorOperator.Regex => Operator.Regex,
            FilterEditorOperator.Resembles => Operator.Resembles,
            FilterEditorOperator.Not => Operator.Not,
            FilterEditorOperator.TagsContains => null,
            _ => throw new InvalidEnumException<FilterEditorOperator>(op),
        };
    }
}
