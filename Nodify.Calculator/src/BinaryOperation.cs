/*
 * Wraps a two-argument delegate as an operation that applies it to the first two operands it
 * receives.
 */
using System;

namespace Nodify.Calculator;

public class BinaryOperation : IOperation
{
    /// <summary>
    /// The delegate that computes the result from the two operands.
    /// </summary>
    private readonly Func<double, double, double> _func;
    public BinaryOperation(Func<double, double, double> func) => _func = func;
    /// <summary>
    /// Needs at least two operands. Any operands after the second are ignored, so Execute(3, 4, 5)
    /// with an addition delegate returns 7.
    /// </summary>
    public double Execute(params double[] operands) => _func.Invoke(operands[0], operands[1]);
}
