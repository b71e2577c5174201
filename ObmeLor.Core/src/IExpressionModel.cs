namespace ObmeLor.Core;

/// <summary>
/// A model whose public properties are the variables of a CoreExpression.
/// </summary>
public interface IExpressionModel
{
}

/// <summary>
/// An expression model whose expressions evaluate to TReturn.
/// </summary>
public interface IExpressionModel<TReturn> : IExpressionModel
{
}
