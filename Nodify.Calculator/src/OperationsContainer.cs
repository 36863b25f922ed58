/*
 * Static arithmetic functions used as node operations; the variadic ones are marked to take two to
 * ten operands.
 */
using System;
using System.Linq;

namespace Nodify.Calculator;

public static class OperationsContainer
{
    [Operation(MinInput = 2, MaxInput = 10, GenerateInputNames = false)]
    public static double Add(params double[] operands)
    {
        return operands.Sum();
    }

    [Operation(MinInput = 2, MaxInput = 10, GenerateInputNames = false)]
    public static double Multiply(params double[] operands)
    {
        // Aggregate without a seed throws on an empty array, whereas Sum returns zero.
        return operands.Aggregate((x, y) => x * y);
    }

    public static double Divide(double a, double b)
    {
        // Dividing by zero gives infinity or NaN under double arithmetic rather than throwing.
        return a / b;
    }

    public static double Subtract(double a, double b)
    {
        return a - b;
    }

    public static double Pow(double value, double exp)
    {
        return Math.Pow(value, exp);
    }

    public static double PI()
    {
        return Math.PI;
    }

}
