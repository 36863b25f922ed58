/*
 * Attribute holding operand-count bounds and an input-naming flag for operation methods.
 */
using System;

namespace Nodify.Calculator;

public sealed class OperationAttribute : Attribute
{
    public uint MaxInput { get; set; }
    public uint MinInput { get; set; }
    public bool GenerateInputNames { get; set; }
}
