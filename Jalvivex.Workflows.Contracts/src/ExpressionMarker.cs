/*
 * Converts stored string values between three forms: an expression marked by a leading "=", a
 * literal whose own leading "=" is escaped as "==", and plain unmarked text. IsExpression and
 * IsEscapedLiteral classify a value, Expression and Literal produce the marked forms, and Strip
 * drops one leading "=". ExpressionFor and LiteralFor choose by container schema version: below
 * WorkflowVersions.ExpressionMarker an expression is stored unmarked and a literal is wrapped in
 * double quotes with inner quotes doubled, so a"b becomes "a""b".
 */
using System;

namespace Jalvivex.Workflows.Contracts
{
    /// <summary>
    /// Helpers for the expression-marker representation that distinguishes between plain strings and expression-evaluated strings.
    /// </summary>
    public static class ExpressionMarker
    {
        /// <summary>
        /// Every expression needs to start with the special character '='.
        /// </summary>
        public const string Prefix = "=";
        /// <summary>
        /// The special character '=' must be escaped by doubling it. '==' represents a string starting with a literal '='.
        /// </summary>
        public const string EscapedPrefix = "==";

        /// <summary>
        /// Returns true if the string is intended to be evaluated as an expression.
        /// </summary>
        public static bool IsExpression(string value)
            => value is not null && value.StartsWith(Prefix, StringComparison.Ordinal) && !value.StartsWith(EscapedPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Returns true if the string represents a string constant that begins with a literal '=' character.
        /// </summary>
        public static bool IsEscapedLiteral(string value)
            => value is not null && value.StartsWith(EscapedPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Returns the expression-marked representation of the given expression text.
        /// </summary>
        /// <param name="expression">The expression text</param>
        /// <returns>The expression-marked representation</returns>
        public static string Expression(string expression)
        {
            // Null, empty and whitespace-only text come back unchanged, so a blank value never
            // turns into a bare "=".
            if (string.IsNullOrWhiteSpace(expression))
                return expression;

            // Text that already starts with a single "=" keeps it, so "x" gives "=x" and "=x"
            // stays "=x". Text starting with "==" is not an expression here, so "==x" gains a
            // prefix and becomes "===x".
            if (!IsExpression(expression))
                return Prefix + expression;

            return expression;
        }

        /// <summary>
        /// Returns the expression-marked representation of the given string constant.
        /// </summary>
        /// <param name="text">The raw text constant</param>
        /// <returns>The escaped expression-marked representation</returns>
        public static string Literal(string text)
        {
            // Null and empty pass through, and text not starting with "=" needs no escaping, so
            // "abc" is returned as is.
            if (string.IsNullOrEmpty(text))
                return text;
            
            if (!text.StartsWith(Prefix, StringComparison.Ordinal))
                return text;

            // Doubling the first character turns "=5" into "==5", which IsEscapedLiteral accepts
            // and IsExpression rejects.
            return Prefix + text;
        }

        /// <summary>
        /// Removes the marker prefix from the specified value if it is present.
        /// </summary>
        public static string Strip(string value)
        {
            // Null, empty and unmarked values pass through unchanged.
            if (string.IsNullOrEmpty(value) || !value.StartsWith(Prefix, StringComparison.Ordinal))
                return value;

            // Only one character is removed, so "=x" gives "x" and the escaped literal "==x" gives
            // "=x".
            return value.Substring(1);
        }

        /// <summary>
        /// Returns the storage form of an expression for the target container version.
        /// </summary>
        /// <param name="expression">The expression text</param>
        /// <param name="targetVersion">The target version</param>
        public static string ExpressionFor(string expression, int targetVersion)
            => targetVersion < WorkflowVersions.ExpressionMarker
                ? Strip(expression)
                : Expression(expression);

        /// <summary>
        /// Returns the storage form of a string constant for the target container version.
        /// </summary>
        /// <param name="text">The raw text constant</param>
        /// <param name="targetVersion">The target version</param>
        public static string LiteralFor(string text, int targetVersion)
            => targetVersion >= WorkflowVersions.ExpressionMarker
                ? Literal(text)
                : text is null ? null : "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
