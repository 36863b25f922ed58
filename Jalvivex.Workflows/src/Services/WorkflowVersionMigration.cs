using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Jalvivex.Workflows.Contracts.Tasks;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Services
{
    /// <summary>
    /// Applies in-place schema migrations to a <see cref="Workflow"/> model
    /// so the rest of the system always sees the current schema version.
    ///
    /// All migration logic is self-contained inside Jalvivex.Workflows and
    /// requires no reference to the platform.
    ///
    /// Version history:
    /// <list type="bullet">
    ///   <item>V0 – Field values may be plain strings (no prefix).</item>
    ///   <item>V1 – Field values use C# string-literal or verbatim-string-literal expression syntax.</item>
    ///   <item>V2 – Field values use plain text with an explicit '=' prefix for C# expressions.</item>
    /// </list>
    /// </summary>
    internal static class WorkflowVersionMigration
    {
        // ------------------------------------------------------------------
        // V1-literal detection regexes
        //
        // A C# string literal is wrapped in double quotes:
        //   "some\"escaped\\value"
        //   @"verbatim""value"""
        // ------------------------------------------------------------------

        private static readonly Regex RegularStringLiteral  = new Regex(@"^""(?:[^""\\]|\\.)*""$", RegexOptions.Compiled);
        /// <summary>
        /// The body of a verbatim literal may contain quotes only as doubled pairs. For example,
        /// @"a""b" matches, but @"a"b" does not.
        /// </summary>
        private static readonly Regex VerbatimStringLiteral = new Regex(@"^@""(?:[^""]|"""")*""$",  RegexOptions.Compiled);

        // ------------------------------------------------------------------
        // Non-migratable property name exclusions.
        // Names, variable bindings, and inline scripts are already plain text.
        // ------------------------------------------------------------------
        private static readonly HashSet<string> ExcludedPropertyNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Name",
            "CustomInputVariableName",
            "CustomOutputVariableName",
            "Script"
        };

        // ------------------------------------------------------------------
        // Public entry point
        // ------------------------------------------------------------------

        /// <summary>
        /// Upgrades <paramref name="workflow"/> to the current schema version (2).
        /// No-op if the workflow is already at the current version.
        /// </summary>
        internal static void Upgrade(Workflow workflow, ILogger logger = null)
        {
            // A null workflow, or one already at version 2 or later, is left untouched and nothing
            // is logged.
            if (workflow == null || workflow.Version >= 2)
                return;

            if (workflow.Version < 2)
                MigrateToV2(workflow, logger);
        }

        // ------------------------------------------------------------------
        // V1 → V2
        // ------------------------------------------------------------------

        private static void MigrateToV2(Workflow workflow, ILogger logger)
        {
            // Root task first, then its child and parent tasks. A workflow without a root task
            // yields an empty list and is still stamped as version 2.
            var allTasks = CollectAllTasks(workflow);
            int migrated = 0;

            foreach (var task in allTasks)
            {
                // The total counts only values that actually changed, not every property that was
                // inspected.
                migrated += MigrateTaskStringProperties(task, logger);
            }

            // Stamp the new schema version.
            workflow.ApplyVersionUpgrade(2);

            if (logger != null)
                logger.LogInformation("Workflow '{Name}' upgraded from V1 to V2 – {Count} string properties migrated.",
                    workflow.Name, migrated);
        }

        private static List<IWorkflowTaskBase> CollectAllTasks(Workflow workflow)
        {
            var all = new List<IWorkflowTaskBase>();
            if (workflow.Task == null) return all;
            all.Add(workflow.Task);
            all.AddRange(workflow.Task.GetAllChildTasks());
            all.AddRange(workflow.Task.GetAllParentTasks());
            return all;
        }

        private static int MigrateTaskStringProperties(IWorkflowTaskBase task, ILogger logger)
        {
            int count = 0;
            var migratable = GetMigratableStringProperties(task.GetType());

            foreach (var prop in migratable)
            {
                // The cast cannot fail because only string-typed properties get through the
                // filter.
                var oldValue = (string)prop.GetValue(task);
                // Null and empty values are skipped and not counted.
                if (string.IsNullOrEmpty(oldValue)) continue;

                var newValue = MigrateV1Value(oldValue);
                if (newValue != oldValue)
                {
                    prop.SetValue(task, newValue);
                    count++;

                    if (logger != null)
                    {
                        logger.LogDebug("  [{Task}] {Property}: '{Old}' → '{New}'",
                            task.GetType().Name, prop.Name, oldValue, newValue);
                    }
                }
            }

            return count;
        }

        private static IEnumerable<PropertyInfo> GetMigratableStringProperties(Type taskType)
        {
            return taskType
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(string)
                         && p.CanRead
                         && p.CanWrite
                         && !ExcludedPropertyNames.Contains(p.Name)
                         && IsMigratableCategory(p));
        }

        private static bool IsMigratableCategory(PropertyInfo prop)
        {
            // The category must match this exact text, case-sensitive. Properties without the
            // attribute are never migrated.
            var cat = prop.GetCustomAttribute<CategoryAttribute>();
            // Only migrate properties in the "0 - Task Specific" design-time category,
            // which covers all user-settable expression fields.
            return cat != null && cat.Category == "0 - Task Specific";
        }

        // ------------------------------------------------------------------
        // Value migration logic
        // ------------------------------------------------------------------

        /// <summary>
        /// Converts a single V1-format string value to V2 format.
        /// <list type="bullet">
        ///   <item>V1 literal  (<c>"..."</c>)  → V2 plain text  (unescaped)</item>
        ///   <item>V1 verbatim (<c>@"..."</c>) → V2 plain text  (unescaped)</item>
        ///   <item>V1 plain/unquoted string     → V2 with '=' prefix (expression)</item>
        /// </list>
        /// Internal access for unit-testability.
        /// </summary>
        internal static string MigrateV1Value(string value)
        {
            // A value starting with '=' is returned unchanged, so running the migration again
            // never adds a second prefix.
            if (string.IsNullOrEmpty(value))
                return value;

            // V1 "=" prefix (partial V1 migration in platform) → already V2.
            if (value.StartsWith("="))
                return value; // preserve as-is (caller's = prefix is already the V2 marker)

            // Verbatim string literal: @"some \"escaped\" path"
            if (VerbatimStringLiteral.IsMatch(value))
            {
                // Strip surrounding @" and closing ", then unescape ("" → ").
                var inner = value.Substring(2, value.Length - 3);
                // Drops the leading @" and the trailing ". For example, @"C:\x""y" becomes C:\x"y,
                // and backslashes are kept.
                return inner.Replace("\"\"", "\"");
            }

            // Regular string literal: "some \"escaped\" path"
            if (RegularStringLiteral.IsMatch(value))
            {
                // Strip surrounding " characters.
                var inner = value.Substring(1, value.Length - 2);
                // For example, "a\tb" becomes a, a tab, then b. Any value that is not a literal
                // gets an '=' prefix, so abc becomes =abc.
                return UnescapeCSharpString(inner);
            }

            // Plain unquoted string in V1.
            // Assume it is a V1 expression-context value – prefix with '='.
            return "=" + value;
        }

        /// <summary>
        /// Unescapes a C# string value (the inner content between the quotes).
        /// Handles the common escape sequences: <c>\\</c>, <c>\"</c>, <c>\n</c>, <c>\r</c>, <c>\t</c>, <c>\0</c>, <c>\a</c>, <c>\b</c>, <c>\f</c>, <c>\v</c>.
        /// </summary>
        private static string UnescapeCSharpString(string escaped)
        {
            if (string.IsNullOrEmpty(escaped))
                return escaped;

            // The output never needs more room than the input, because each escape reads two
            // characters and writes one.
            var result = new char[escaped.Length];
            int resultLength = 0;

            for (int i = 0; i < escaped.Length; i++)
            {
                // A backslash at the very end, with nothing after it, is copied through unchanged.
                if (escaped[i] == '\\' && i + 1 < escaped.Length)
                {
                    switch (escaped[i + 1])
                    {
                        case '\\': result[resultLength++] = '\\'; i++; break;
                        case '"':  result[resultLength++] = '"';  i++; break;
                        case 'n':  result[resultLength++] = '\n'; i++; break;
                        case 'r':  result[resultLength++] = '\r'; i++; break;
                        case 't':  result[resultLength++] = '\t'; i++; break;
                        case '0':  result[resultLength++] = '\0'; i++; break;
                        case 'a':  result[resultLength++] = '\a'; i++; break;
                        case 'b':  result[resultLength++] = '\b'; i++; break;
                        case 'f':  result[resultLength++] = '\f'; i++; break;
                        case 'v':  result[resultLength++] = '\v'; i++; break;
                        default:   result[resultLength++] = escaped[i]; break;
                    }
                }
                else
                {
                    result[resultLength++] = escaped[i];
                }
            }

            return new string(result, 0, resultLength);
        }
    }
}
