/*
 * Decides which Operator values a property type supports and which FilterConstant values can be
 * offered as operands, and turns a constant into a concrete value. Operators keeps fixed operator
 * groups and joins them by type: equality always, ordering for string, DateTime, TimeSpan and
 * numeric types, text matching for string alone, then list, subquery and All/None/Not for every
 * type. FilterConstants.Constants picks constants by type and operator. Resolve maps a constant to
 * a value computed from the current day at the moment it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core
{
    public static class Operators
    {
        private static Operator[] _base = {
            Operator.IsEqualTo,
            Operator.IsNotEqualTo,
        };
        
        private static Operator[] _comparisonOps = {
            Operator.IsGreaterThan,
            Operator.IsGreaterThanOrEqualTo,
            Operator.IsLessThan,
            Operator.IsLessThanOrEqualTo,
        };

        private static Operator[] _stringOps = {
            Operator.Contains,
            Operator.BeginsWith,
            Operator.EndsWith,
            Operator.Regex,
            Operator.Resembles
        };

        private static Operator[] _inOps = {
            Operator.InList,
            Operator.NotInList,
            Operator.InQuery,
            Operator.NotInQuery
        };

        /// <summary>
        /// All, None and Not come last in every list GetOperators builds.
        /// </summary>
        private static Operator[] _end =
        {
            Operator.All,
            Operator.None,
            Operator.Not
        };

        /// <summary>
        /// Equality operators alone, the group every type shares.
        /// </summary>
        public static Operator[] GetBaseOperators()
        {
            return CoreUtils.Concatenate(_base); 
        }

        /// <summary>
        /// List and subquery operators plus All, None and Not, the groups GetOperators adds for
        /// every type.
        /// </summary>
        public static Operator[] GetEndOperators()
        {
            return CoreUtils.Concatenate( _inOps,_end);
        }

        /// <summary>
        /// Groups are always joined in the same order, with an empty array in place of any group
        /// that doesn't apply. A string property gathers 2 + 4 + 5 + 4 + 3 = 18 operators, and a
        /// DateTime property 2 + 4 + 0 + 4 + 3 = 13. The checks compare exact types, so a DateTime?
        /// property doesn't match typeof(DateTime) here.
        /// </summary>
        public static Operator[] GetOperators(IProperty property)
        {
            var type = property.PropertyType;

            IList<Operator>[] ops = new IList<Operator>[]
            {
                _base,
                type == typeof(string) || type == typeof(DateTime) || type == typeof(TimeSpan) || type.IsNumeric()
                    ? _comparisonOps
                    : Array.Empty<Operator>(),
                type == typeof(string) ? _stringOps : Array.Empty<Operator>(),
                _inOps,
                _end
            };
            
            return CoreUtils.Concatenate(ops);
        }
    }
    
    public static class FilterConstants
    {
        /// <summary>
        /// Equality and ordering operators, the only ones for which Constants offers constants;
        /// list, text and end operators get none.
        /// </summary>
        private static Operator[] SimpleOperators = new[]
            { Operator.IsEqualTo, Operator.IsNotEqualTo, Operator.IsGreaterThan, Operator.IsGreaterThanOrEqualTo, Operator.IsLessThan, Operator.IsLessThanOrEqualTo };
        
        /// <summary>
        /// The 37 constants offered for DateTime, with Null first; Zero is absent and is offered
        /// only to numeric types.
        /// </summary>
        private static FilterConstant[]
            Today =
            {
                FilterConstant.Null,
                FilterConstant.Today,
                FilterConstant.Now,
                FilterConstant.OneWeekAgo,
                FilterConstant.OneWeekAhead,
                FilterConstant.OneMonthAgo,
                FilterConstant.OneMonthAhead,
                FilterConstant.ThreeMonthsAgo,
                FilterConstant.ThreeMonthsAhead,
                FilterConstant.SixMonthsAgo,
                FilterConstant.SixMonthsAhead,
                FilterConstant.OneYearAgo,
                FilterConstant.OneYearAhead,
                FilterConstant.StartOfLastWeek,
                FilterConstant.EndOfLastWeek,
                FilterConstant.StartOfThisWeek,
                FilterConstant.EndOfThisWeek,
                FilterConstant.StartOfNextWeek,
                FilterConstant.EndOfNextWeek,
                FilterConstant.StartOfLastMonth,
                FilterConstant.EndOfLastMonth,
                FilterConstant.StartOfThisMonth,
                FilterConstant.EndOfThisMonth,
                FilterConstant.StartOfNextMonth,
                FilterConstant.EndOfNextMonth,
                FilterConstant.StartOfLastCalendarYear,
                FilterConstant.EndOfLastCalendarYear,
                FilterConstant.StartOfThisCalendarYear,
                FilterConstant.EndOfThisCalendarYear,
                FilterConstant.StartOfNextCalendarYear,
                FilterConstant.EndOfNextCalendarYear,
                FilterConstant.StartOfLastFinancialYear, 
                FilterConstant.EndOfLastFinancialYear,
                FilterConstant.StartOfThisFinancialYear,
                FilterConstant.EndOfThisFinancialYear,
                FilterConstant.StartOfNextFinancialYear,
                FilterConstant.EndOfNextFinancialYear
            };

        public static FilterConstant[] Constants(Type type, Operator op, bool aggregate = false)
        {
            // Checks run in order and the first match wins; Guid gets only Null, and only with the
            // two equality operators.
            if (type == typeof(Guid) && (op == Operator.IsEqualTo || op == Operator.IsNotEqualTo))
            {
                return new[] { FilterConstant.Null };
            }
            if (type == typeof(DateTime) && SimpleOperators.Contains(op))
            {
                // Cloned so a caller editing the returned array can't change the shared list; the
                // elements are enum values, so the copy is fully independent.
                return (FilterConstant[])Today.Clone();
            }
            if (type.IsNumeric() && SimpleOperators.Contains(op))
            {
                // Numeric types under the six simple operators get Null when aggregate is set and
                // Zero otherwise. For example, (int, IsLessThan, false) gives [Zero], while
                // (DateTime, Contains) matches no branch and gives an empty array.
                return aggregate ? new[] { FilterConstant.Null } : new[] { FilterConstant.Zero };
            }

            return Array.Empty<FilterConstant>();
        }

        /// <summary>
        /// type matters only for Null and Zero, which both resolve to type.GetDefault(). Every
        /// other value is computed from DateTime.Today or DateTime.Now when called, so the same
        /// constant resolves to a different date on a later day. An unlisted constant throws. Month
        /// arithmetic clamps, so OneMonthAgo from the 31st lands on the last day of a shorter
        /// month.
        /// </summary>
        public static object Resolve(this FilterConstant constant, Type type)
        {
            // End values sit one tick before the next period's start, so an inclusive test keeps
            // the whole last day: if StartOfMonth gives the first of the month, EndOfThisMonth is
            // the first of next month minus one tick. Financial years are offset six months: for a
            // day in March, adding six months gives September; if StartOfYear then gives January
            // of that year, minus six months is the first of July of the previous year. A day in
            // August moves into the next year first, giving July of this year.
            return constant switch
            {
                FilterConstant.Null => type.GetDefault(),
                FilterConstant.Today => DateTime.Today,
                FilterConstant.Now => DateTime.Now,
                FilterConstant.Zero => type.GetDefault(),
                FilterConstant.OneWeekAgo => DateTime.Today.AddDays(-7),
                FilterConstant.OneWeekAhead => DateTime.Today.AddDays(7),
                FilterConstant.OneMonthAgo => DateTime.Today.AddMonths(-1),
                FilterConstant.OneMonthAhead => DateTime.Today.AddMonths(1),
                FilterConstant.ThreeMonthsAgo => DateTime.Today.AddMonths(-3),
                FilterConstant.ThreeMonthsAhead => DateTime.Today.AddMonths(3),
                FilterConstant.SixMonthsAgo => DateTime.Today.AddMonths(-6),
                FilterConstant.SixMonthsAhead => DateTime.Today.AddMonths(6),
                FilterConstant.OneYearAgo => DateTime.Today.AddYears(-1),
                FilterConstant.OneYearAhead => DateTime.Today.AddYears(1),
                
                FilterConstant.StartOfLastWeek => DateTime.Today.StartOfWeek().AddDays(-7),
                FilterConstant.EndOfLastWeek => DateTime.Today.StartOfWeek().AddTicks(-1),
                FilterConstant.StartOfThisWeek => DateTime.Today.StartOfWeek(),
                FilterConstant.EndOfThisWeek => DateTime.Today.StartOfWeek().AddDays(7).AddTicks(-1),
                FilterConstant.StartOfNextWeek => DateTime.Today.StartOfWeek().AddDays(7),
                FilterConstant.EndOfNextWeek => DateTime.Today.StartOfWeek().AddDays(14).AddTicks(-1),

                FilterConstant.StartOfLastMonth => DateTime.Today.StartOfMonth().AddMonths(-1),
                FilterConstant.EndOfLastMonth => DateTime.Today.StartOfMonth().AddTicks(-1),
                FilterConstant.StartOfThisMonth => DateTime.Today.StartOfMonth(),
                FilterConstant.EndOfThisMonth => DateTime.Today.StartOfMonth().AddMonths(1).AddTicks(-1),
                FilterConstant.StartOfNextMonth => DateTime.Today.StartOfMonth().AddMonths(1),
                FilterConstant.EndOfNextMonth => DateTime.Today.StartOfMonth().AddMonths(2).AddTicks(-1),

                FilterConstant.StartOfLastCalendarYear => DateTime.Today.StartOfYear().AddYears(-1),
                FilterConstant.EndOfLastCalendarYear => DateTime.Today.StartOfYear().AddTicks(-1),
                FilterConstant.StartOfThisCalendarYear => DateTime.Today.StartOfYear(),
                FilterConstant.EndOfThisCalendarYear => DateTime.Today.StartOfYear().AddYears(1).AddTicks(-1),
                FilterConstant.StartOfNextCalendarYear => DateTime.Today.StartOfYear().AddYears(1),
                FilterConstant.EndOfNextCalendarYear => DateTime.Today.StartOfYear().AddYears(2).AddTicks(-1),

                FilterConstant.StartOfLastFinancialYear => DateTime.Today.AddMonths(6).StartOfYear().AddMonths(-18),
                FilterConstant.EndOfLastFinancialYear => DateTime.Today.AddMonths(6).StartOfYear().AddMonths(-6).AddTicks(-1),
                FilterConstant.StartOfThisFinancialYear => DateTime.Today.AddMonths(6).StartOfYear().AddMonths(-6),
                FilterConstant.EndOfThisFinancialYear => DateTime.Today.AddMonths(6).StartOfYear().AddMonths(6).AddTicks(-1),
                FilterConstant.StartOfNextFinancialYear => DateTime.Today.AddMonths(6).StartOfYear().AddMonths(6),
                FilterConstant.EndOfNextFinancialYear => DateTime.Today.AddMonths(6).StartOfYear().AddMonths(18).AddTicks(-1),

                _ => throw new Exception($"Cannot handle {constant}!")
            };
        }
        
    }

}
