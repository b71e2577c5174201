/*
 * Custom SQL functions that System.Data.SQLite registers through their attributes: a fuzzy match
 * by edit distance, a regular-expression test for the REGEXP operator, and decimal arithmetic that
 * keeps values as System.Decimal rather than SQLite floats. Only the aggregate keeps state, a
 * running total held in the per-group contextData. The scalar arithmetic functions return null as
 * soon as any argument is SQL NULL.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using Quickenshtein;

namespace ObmeLor.Database.SQLite;

[SQLiteFunction(Name = "RESEMBLES", Arguments = 2, FuncType = FunctionType.Scalar)]
public class SQLiteResembles: SQLiteFunction
{
    public override object Invoke(object[] args)
    {
        // Missing or non-string arguments, NULL included, give 0.
        if (args.Length < 2 || args[0] is not string pattern || args[1] is not string input)
            return 0;
        
        // The distance counts single-character edits: "cat" and "cart" differ by 1, so they
        // resemble each other, while three or more edits do not.
        double distance = Levenshtein.GetDistance(pattern, input);
        return distance <= 2;
    }
}

[SQLiteFunction(Name = "REGEXP", Arguments = 2, FuncType = FunctionType.Scalar)]
public class SQLiteRegExp : SQLiteFunction
{
    public override object Invoke(object[] args)
    {
        if (args.Length < 2 || args[0] is not string pattern || args[1] is not string input)
            return 0;

        // SQLite rewrites X REGEXP Y as REGEXP(Y, X), so the first argument is the pattern; the
        // match may fall anywhere in the input unless the pattern anchors it.
        return Regex.IsMatch(input, pattern) ? 1 : 0;
    }
}

[SQLiteFunction(Name = "DECIMAL_SUM", Arguments = 1, FuncType = FunctionType.Aggregate)]
public class SQLiteDecimalSum : SQLiteFunction
{
    public override void Step(object[] args, int stepNumber, ref object contextData)
    {
        // NULL rows are skipped, so a group holding only NULLs leaves contextData null and Final
        // returns null.
        if (args.Length < 1 || args[0] == DBNull.Value)
            return;

        decimal value = Convert.ToDecimal(args[0]);

        // contextData is null until the first non-NULL row and then holds the running decimal;
        // rows 1.5 and 2.25 give 3.75.
        var total = contextData;
        if (total != null)
        {
            value += (decimal)total;
        }
        contextData = value;
    }

    public override object Final(object contextData)
    {
        return contextData;
    }
}

/// <summary>
/// Arguments = -1 accepts any count; with none the sum is 0.
/// </summary>
[SQLiteFunction(Name = "DECIMAL_ADD", Arguments = -1, FuncType = FunctionType.Scalar)]
public class SQLiteDecimalAdd : SQLiteFunction
{
    public override object Invoke(object[] args)
    {
        decimal total = 0.0m;
        for (int i = 0; i < args.Length; i++)
        {
            var value = args[i];
            if (value == DBNull.Value)
                return null;

            total += Convert.ToDecimal(value);
        }

        return total;
    }
}

[SQLiteFunction(Name = "DECIMAL_SUB", Arguments = -1, FuncType = FunctionType.Scalar)]
public class SQLiteDecimalSub : SQLiteFunction
{
    public override object Invoke(object[] args)
    {
        // No arguments give 0, one gives its negation (5 gives -5), and more subtract each later
        // value from the first: (10, 3, 2) gives 5.
        if (args.Length == 0)
            return 0.0m;

        if (args.Length == 1)
        {
            if (args[0] == DBNull.Value)
                return null;
            return -Convert.ToDecimal(args[0]);
        }

        if (args[0] == DBNull.Value)
            return null;
        decimal total = Convert.ToDecimal(args[0]);

        foreach (var arg in args.Skip(1))
        {
            if (arg == DBNull.Value)
                return null;
            total -= Convert.ToDecimal(arg);
        }

        return total;
    }
}

[SQLiteFunction(Name = "DECIMAL_MUL", Arguments = -1, FuncType = FunctionType.Scalar)]
public class SQLiteDecimalMult : SQLiteFunction
{
    public override object Invoke(object[] args)
    {
        // The product starts at 1, so a call with no arguments returns 1.
        decimal total = 1.0m;

        foreach (var arg in args)
        {
            if (arg == DBNull.Value)
                return null;

            total *= Convert.ToDecimal(arg);
        }
        return total;
    }
}

[SQLiteFunction(Name = "DECIMAL_DIV", Arguments = -1, FuncType = FunctionType.Scalar)]
public class SQLiteDecimalDiv : SQLiteFunction
{
    public override object Invoke(object[] args)
    {
        // No arguments give 1, one gives its reciprocal (4 gives 0.25), and more divide the first
        // by each later value in turn: (12, 2, 3) gives 2.
        if (args.Length == 0)
            return 1.0m;

        if (args.Length == 1)
        {
            if (args[0] == DBNull.Value)
                return null;
            var value = Convert.ToDecimal(args[0]);
            if (value == 0.0m)
                return new Exception("Attempt to divide by zero.");
            return 1.0m / value;
        }


        if (args[0] == DBNull.Value)
            return null;

        decimal total = Convert.ToDecimal(args[0]);
        foreach (var arg in args.Skip(1))
        {
            if (arg == DBNull.Value)
                return null;

            var value = Convert.ToDecimal(arg);
            if (value == 0.0m)
                return new Exception("Attempt to divide by zero.");

            total /= Convert.ToDecimal(arg);
        }

        return total;
    }
}
