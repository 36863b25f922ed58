/*
 * The evaluator behind WorkflowTaskBase.Resolve. "=expr" is compiled as a C# expression with the
 * Roslyn scripting API; every variable of the data context whose key is a C# identifier is visible
 * by its name, and the variables of the "_global" and "_parent" spaces as _global_name and
 * _parent_name. "==text" stands for the literal "=text"; anything else is plain text. Compiled
 * expressions are cached per code and variable types, up to MaxCacheSize entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Services;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json.Linq;

namespace Jalvivex.Workflows.Services
{
    public sealed class ExpressionEvaluator : IEvaluator
    {
        private static readonly string[] Imports =
            { "System", "System.IO", "System.Linq", "System.Text", "System.Collections.Generic" };

        private readonly ConcurrentDictionary<string, ScriptRunner<object>> _cache = new();
        private ScriptOptions _options;

        public static ExpressionEvaluator Default { get; } = new();

        public int MaxCacheSize { get; set; } = 1000;

        /// <summary>
        /// The variables of one evaluation; the generated declarations read them from here.
        /// </summary>
        public sealed class Globals
        {
            public IDictionary<string, object> Variables;
        }

        public object Evaluate(string query, IWorkflowDataContext dataContext, bool verbatimString = true,
            CancellationToken cancellationToken = default, string cacheTag = null)
        {
            if (query == null) return null;
            if (ExpressionMarker.IsEscapedLiteral(query)) return query[1..];
            if (!ExpressionMarker.IsExpression(query)) return verbatimString ? query : Regex.Unescape(query);

            var variables = new Dictionary<string, object>();
            if (dataContext != null)
            {
                AddVariables(variables, dataContext, "");
                foreach (var space in new[] { Workflow.GlobalVariableKey, Workflow.ParentScopeVariableKey })
                    if (dataContext.TryGet(space) is IWorkflowDataContext inner && !ReferenceEquals(inner, dataContext))
                        AddVariables(variables, inner, space + "_");
            }

            var code = new StringBuilder();
            foreach (var (name, value) in variables)
                code.Append("var ").Append(name).Append(" = (").Append(TypeName(value)).Append(")Variables[\"")
                    .Append(name).Append("\"];\n");
            code.Append("return (object)(").Append(query[1..]).Append(");");

            var key = cacheTag + "\n" + code;
            if (!_cache.TryGetValue(key, out var runner))
            {
                if (_cache.Count >= MaxCacheSize) _cache.Clear();
                var script = CSharpScript.Create<object>(code.ToString(), Options, typeof(Globals));
                var errors = script.Compile(cancellationToken).Where(d => d.Severity == DiagnosticSeverity.Error).ToArray();
                if (errors.Length > 0)
                    throw new InvalidOperationException($"The expression '{query}' does not compile: " +
                                                        string.Join("; ", errors.Select(e => e.GetMessage())));
                runner = _cache.GetOrAdd(key, script.CreateDelegate(cancellationToken));
            }

            return runner(new Globals { Variables = variables }, cancellationToken).GetAwaiter().GetResult();
        }

        public void Setup() => _options = BuildOptions();

        public void CleanUp()
        {
            _cache.Clear();
            _options = null;
        }

        public void Dispose() => CleanUp();

        /// <summary>
        /// Converts a resolved value to the type a setting needs: enums from their names, other
        /// convertible values through Convert, anything else through its JSON form.
        /// </summary>
        public static T ConvertTo<T>(object value)
        {
            if (value is T typed) return typed;
            if (value == null || value is string { Length: 0 } && typeof(T) != typeof(string)) return default;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum) return (T)Enum.Parse(target, value.ToString(), true);
            if (target == typeof(string)) return (T)(object)value.ToString();
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return (T)Convert.ChangeType(value, target);
            return (value is string json ? JToken.Parse(json) : JToken.FromObject(value)).ToObject<T>();
        }

        private ScriptOptions Options => _options ??= BuildOptions();

        private static ScriptOptions BuildOptions() =>
            ScriptOptions.Default
                .AddReferences(AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)))
                .AddImports(Imports);

        private static void AddVariables(IDictionary<string, object> variables, IWorkflowDataContext context, string prefix)
        {
            foreach (var (name, value) in context.GetAll())
                if (SyntaxFacts.IsValidIdentifier(name) && !name.StartsWith(Workflow.GlobalVariableKey) && !name.StartsWith(Workflow.ParentScopeVariableKey)
                    && SyntaxFacts.GetKeywordKind(name) == SyntaxKind.None)
                    variables.TryAdd(prefix + name, value);
        }

        /// <summary>
        /// The C# name of the nearest public type of the value, so the expression sees its members.
        /// </summary>
        private static string TypeName(object value)
        {
            var type = value?.GetType();
            while (type != null && !IsVisible(type)) type = type.BaseType;
            return type == null ? "object" : TypeName(type);
        }

        private static bool IsVisible(Type type) =>
            (type.IsPublic || type.IsNestedPublic && IsVisible(type.DeclaringType)) &&
            (!type.IsGenericType || type.GetGenericArguments().All(IsVisible));

        private static string TypeName(Type type)
        {
            if (type.IsArray) return TypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            var name = "global::" + (type.IsGenericType ? type.GetGenericTypeDefinition().FullName! : type.FullName!);
            if (!type.IsGenericType) return name.Replace('+', '.');
            var args = type.GetGenericArguments().Select(TypeName).ToList();
            // Nested types of generic types carry their arguments in the outer name: Outer`1+Inner.
            return Regex.Replace(name, @"`(\d+)", m =>
            {
                var count = int.Parse(m.Groups[1].Value);
                var part = "<" + string.Join(", ", args.Take(count)) + ">";
                args.RemoveRange(0, count);
                return part;
            }).Replace('+', '.');
        }
    }
}
