/*
 * Operation that passes the whole operand array unchanged to a wrapped function, so it supports
 * any number of operands.
 */
using System;

namespace Nodify.Calculator;

public class ParamsOperation : IOperation
{
    private readonly Func<double[], double> _func;

    public ParamsOperation(Func<double[], double> func)
    {
        _func = func;
    }

    public double Execute(params double[] operands)
    {
        return _func.Invoke(operands);
    }
}
