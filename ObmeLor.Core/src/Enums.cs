/*
 * Shared enums for conditions, alignment, formula and condition types, range kinds, delete
 * actions, formula operators and aggregates. Most of them list a few real values and then alias
 * names that map onto those values. Because of this, parsing an alias gives the same value as the
 * name it maps to.
 */
using System;

namespace ObmeLor.Core;

public enum Condition
{
    None,
    Equals,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqualTo,
    LessThan,
    LessThanOrEqualTo,
    Equal = Equals, EqualTo = Equals, IsEqualTo = Equals, NotEquals = NotEqual, IsNotEqualTo = NotEqual,
    Greater = GreaterThan, GreaterOrEquals = GreaterThanOrEqualTo, GreaterThanOrEqual = GreaterThanOrEqualTo,
    Less = LessThan, LessOrEquals = LessThanOrEqualTo
}

public enum Alignment
{
    /// <summary>
    /// NotSet is 0, so a default Alignment is NotSet; Undefined is an alias for it.
    /// </summary>
    NotSet,
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
    Right = MiddleRight, Left = MiddleLeft, Centre = MiddleCenter, AlignCenter = MiddleCenter,
    Undefined = NotSet, Center = MiddleCenter
}

public enum FormulaType
{
    Virtual,
    Permanent,
    /// <summary>
    /// Every alias here maps to Virtual, so FormulaType has only two distinct values, 0 and 1.
    /// </summary>
    Any = Virtual, Calculation = Virtual, Count = Virtual, Create = Virtual, Local = Virtual, Simple = Virtual
}

public enum ConditionType
{
    Virtual,
    Permanent
}

public enum CoreRangeType
{
    Database,
    Paged,
    /// <summary>
    /// Rows is an alias for Paged, so only Database (0) and Paged (1) exist.
    /// </summary>
    Rows = Paged
}

public enum DeleteAction
{
    Cascade,
    SetNull,
    CascadeDelete = Cascade, Delete = Cascade, DeleteCascade = Cascade, SilentCascade = Cascade,
    /// <summary>
    /// All the names on these lines equal SetNull (1). Code that switches on DeleteAction sees only
    /// Cascade or SetNull.
    /// </summary>
    Block = SetNull, Clear = SetNull, Deny = SetNull, Disallow = SetNull, DoNothing = SetNull, Ignore = SetNull, NoAction = SetNull,
    None = SetNull, Nullify = SetNull, Prevent = SetNull, Refuse = SetNull, Restrict = SetNull, SetToNull = SetNull, Unlink = SetNull
}

public enum FormulaOperator
{
    None,
    Add,
    Subtract,
    Multiply,
    Divide,
    Minumum,
    Maximum,
    /// <summary>
    /// Constant is marked obsolete but still holds the value 7, which keeps Format at 8.
    /// </summary>
    [Obsolete] Constant,
    Format,
    Unknown = None, Addition = Add, Multiplication = Multiply, Division = Divide, DIVIDE = Divide, Min = Minumum, Max = Maximum
}

public enum AggregateCalculation
{
    None,
    Sum,
    Count,
    Maximum,
    Minimum,
    Average,
    Concat,
    Concatenate = Concat, SUM = Sum
}
