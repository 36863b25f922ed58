/*
 * Marks an API element as experimental with a diagnostic id and an optional documentation link
 * format. It is declared in this project's own namespace, so it is metadata readable through
 * reflection; the compiler's built-in experimental warnings look for the type in
 * System.Diagnostics.CodeAnalysis instead. Inherited is false, so derived types do not report it.
 */
using System;

namespace Jalvivex.Workflows.Contracts.Attributes;

/// <summary>
/// Specifies the marked element has experimental status and is not intended for production use.
/// </summary>
[AttributeUsage(
    AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Constructor
    | AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Event
    | AttributeTargets.Field | AttributeTargets.Interface | AttributeTargets.Method
    | AttributeTargets.Module | AttributeTargets.Property | AttributeTargets.Struct,
    Inherited = false)]
public sealed class ExperimentalAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExperimentalAttribute"/> class.
    /// </summary>
    /// <param name="diagnosticId">The diagnostic identifier.</param>
    public ExperimentalAttribute(string diagnosticId)
    {
        DiagnosticId = diagnosticId;
    }

    /// <summary>
    /// Gets the diagnostic identifier.
    /// </summary>
    public string DiagnosticId { get; }

    /// <summary>
    /// Gets or sets the format string used to generate the URL to the diagnostic documentation.
    /// </summary>
    public string UrlFormat { get; set; }
}
