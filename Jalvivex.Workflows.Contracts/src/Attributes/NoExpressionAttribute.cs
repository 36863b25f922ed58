using System;

namespace Jalvivex.Workflows.Contracts.Attributes;

/// <summary>
/// Marks a public property as a plain string that should not be treated as an expression during container load and initialization.
/// </summary>
/// <remarks>Use this to opt out of the expression-marker interpretation introduced in schema version 2 for properties whose string values are literal by contract.</remarks>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class NoExpressionAttribute : Attribute
{
}
