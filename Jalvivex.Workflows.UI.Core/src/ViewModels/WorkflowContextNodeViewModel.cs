/*
 * Turns an arbitrary object graph into a tree of display nodes, each carrying a key, a formatted
 * value, type names, a depth, and commands that copy those texts or a whole subtree to the
 * clipboard. Create starts a recursive Build. Build formats primitives, strings and similar values
 * directly, and expands dictionaries, other enumerables, and the public readable properties of any
 * other object. Depth is capped at MaxDepth levels and each collection at MaxChildren entries. A
 * reference-identity set of the objects on the current path stops cycles. ToClipboardText walks
 * the finished tree depth-first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.UI.Core.Shared;
using Clipboard = System.Windows.Clipboard;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

/// <summary>
///     One node in the workflow-context tree. Built eagerly so the whole hierarchy is navigable as the user expands it.
/// </summary>
public sealed class WorkflowContextNodeViewModel : ObservableObject
{
    /// <summary>
    ///     Build-time safety limits so a pathological graph (cycles through object references, huge collections) cannot hang
    ///     the UI.
    /// </summary>
    private const int MaxDepth = 12;

    /// <summary>
    /// Per-collection cap: a dictionary or enumerable beyond it gets one placeholder child. The
    /// properties of other objects are not capped.
    /// </summary>
    private const int MaxChildren = 500;

    private bool _isExpanded;

    public WorkflowContextNodeViewModel(string key, string value, Type type = null, int depth = 0)
    {
        Key = key;
        Value = value;
        // TypeName keeps the full name, while TypeDisplayName is the short form from
        // GetFriendlyTypeName; both are null when no type is given.
        TypeName = type?.FullName;
        TypeDisplayName = GetFriendlyTypeName(type);
        Depth = depth;

        CopyKeyCommand = new DelegateCommand(() => SetClipboard(Key));
        CopyValueCommand = new DelegateCommand(() => SetClipboard(Value));
        // Uses the same tab-separated layout as one line of ToClipboardText, without the indent.
        CopyKeyValueCommand = new DelegateCommand(() => SetClipboard($"{Key}\t{Value}\t{TypeDisplayName}"));
        CopySubtreeCommand = new DelegateCommand(() => SetClipboard(ToClipboardText()));
    }

    /// <summary>
    ///     Compares objects by reference identity, used to detect cycles while building the tree.
    /// </summary>
    private sealed class ReferenceComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();

        public bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            // RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, matching the
            // ReferenceEquals test, so distinct objects with value equality are still told apart.
            return RuntimeHelpers.GetHashCode(obj);
        }
    }

    public ObservableCollection<WorkflowContextNodeViewModel> Children { get; } = [];

    public string Key { get; }

    public string Value { get; }

    public string TypeName { get; }

    public string TypeDisplayName { get; }

    public int Depth { get; private set; }

    /// <summary>
    /// 14 units per level, e.g. depth 3 gives an indent of 42.
    /// </summary>
    public double IndentWidth => Depth * 14;

    /// <summary>
    /// Build fills Children before returning the node, so HasChildren raises no change
    /// notification.
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    public INodifyCommand CopyKeyCommand { get; }
    public INodifyCommand CopyValueCommand { get; }
    public INodifyCommand CopyKeyValueCommand { get; }
    public INodifyCommand CopySubtreeCommand { get; }

    /// <summary>
    ///     Builds the whole tree rooted at a node with the given key and value.
    /// </summary>
    public static WorkflowContextNodeViewModel Create(string key, object value)
    {
        // Each Create call starts with an empty ancestor set.
        return Build(key, value, 0, new HashSet<object>(ReferenceComparer.Instance));
    }

    private static WorkflowContextNodeViewModel Build(string key, object value, int depth, HashSet<object> ancestors)
    {
        if (value == null)
            return new WorkflowContextNodeViewModel(key, "<null>", null, depth);

        var type = value.GetType();

        // Simple values are checked before the depth and cycle tests, so they show in full even at
        // the depth cap.
        if (IsSimple(value))
            return new WorkflowContextNodeViewModel(key, FormatSimple(value), type, depth);

        // At the cap, or when the object is already on the current path, the node becomes a leaf
        // showing the object's formatted text. For example, a property pointing back to its parent
        // is shown this way.
        if (depth >= MaxDepth || ancestors.Contains(value))
            return new WorkflowContextNodeViewModel(key, FormatSimple(value), type, depth);

        // The object counts as an ancestor only while its own subtree is built. The finally block
        // removes it, so an object shared by two branches without a cycle is expanded in both.
        ancestors.Add(value);
        try
        {
            // Dictionary
            if (value is IDictionary dict)
            {
                var node = new WorkflowContextNodeViewModel(key, $"{{{dict.Count} entries}}", type, depth);
                int index = 0;
                foreach (DictionaryEntry entry in dict)
                {
                    // The increment happens inside the test, so entries 0 to 499 are built and the
                    // 501st entry is replaced by the placeholder.
                    if (index++ >= MaxChildren)
                    {
                        node.Children.Add(new WorkflowContextNodeViewModel("…", "more entries omitted", null,
                            depth + 1));
                        break;
                    }

                    var childKey = entry.Key?.ToString() ?? "<null>";
                    node.Children.Add(Build(childKey, entry.Value, depth + 1, ancestors));
                }

                return node;
            }

            // Enumerable (but not a string, which is caught by IsSimple above)
            if (value is IEnumerable enumerable)
            {
                // Enumerables that are not ICollection have no count, so they show the raw type
                // Name and are enumerated only up to the cap.
                string label = enumerable is ICollection col ? $"[{col.Count} items]" : type.Name;
                var node = new WorkflowContextNodeViewModel(key, label, type, depth);
                int index = 0;
                foreach (var item in enumerable)
                {
                    if (index >= MaxChildren)
                    {
                        node.Children.Add(new WorkflowContextNodeViewModel("…", "more items omitted", null,
                            depth + 1));
                        break;
                    }

                    // Child keys are positional: "[0]", "[1]" and so on.
                    node.Children.Add(Build($"[{index}]", item, depth + 1, ancestors));
                    index++;
                }

                return node;
            }

            // POCO
            var objNode = new WorkflowContextNodeViewModel(key, GetFriendlyTypeName(type), type, depth);
            foreach (var prop in GetReadableProperties(type))
            {
                object propertyValue;
                try
                {
                    propertyValue = prop.GetValue(value);
                }
                catch (Exception ex)
                {
                    // A throwing getter becomes a string child instead of aborting the build.
                    // Reflection wraps getter exceptions, so the name shown is usually
                    // TargetInvocationException.
                    propertyValue = "<error: " + ex.GetType().Name + ">";
                }

                objNode.Children.Add(Build(prop.Name, propertyValue, depth + 1, ancestors));
            }

            // An object with no readable public properties collapses into a leaf showing its
            // formatted text, rather than appearing as an empty expandable node.
            return objNode.Children.Count == 0
                ? new WorkflowContextNodeViewModel(key, FormatSimple(value), type, depth)
                : objNode;
        }
        finally
        {
            ancestors.Remove(value);
        }
    }

    /// <summary>
    ///     Recursively serializes this node (and its descendants) as indented, tab-separated text.
    /// </summary>
    public string ToClipboardText()
    {
        var sb = new StringBuilder();
        AppendText(sb, 0);
        return sb.ToString();
    }

    private void AppendText(StringBuilder sb, int indent)
    {
        // Two spaces per level, counted from the node ToClipboardText was called on, not from its
        // Depth.
        sb.Append(new string(' ', indent * 2));
        sb.Append(Key);
        sb.Append('\t');
        sb.Append(Value);
        sb.Append('\t');
        sb.AppendLine(TypeDisplayName);

        foreach (var child in Children)
            child.AppendText(sb, indent + 1);
    }

    private static bool IsSimple(object value)
    {
        return value is string || value is bool || value is char || value is sbyte || value is byte || value is short ||
               value is ushort || value is int || value is uint || value is long || value is ulong ||
               value is float || value is double || value is decimal || value is DateTime ||
               value is DateTimeOffset || value is TimeSpan || value is Guid || value is Enum ||
               value is Type || value is Delegate;
    }

    private static string FormatSimple(object value)
    {
        // IFormattable values use the invariant culture, so 1.5 prints as "1.5" on any locale;
        // enums print their names.
        return value switch
        {
            null => "<null>",
            string s => s,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };
    }

    private static IEnumerable<PropertyInfo> GetReadableProperties(Type type)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
    }

    private static string GetFriendlyTypeName(Type type)
    {
        if (type == null)
            return null;

        if (!type.IsGenericType)
            return type.Name;

        string name = type.Name;
        // Strips the arity suffix and recurses into the type arguments, e.g. a Dictionary of
        // string to List of int becomes "Dictionary<String, List<Int32>>".
        int tick = name.IndexOf('`');
        if (tick > 0)
            name = name.Substring(0, tick);

        var args = type.GetGenericArguments().Select(GetFriendlyTypeName);
        return name + "<" + string.Join(", ", args) + ">";
    }

    private static void SetClipboard(string text)
    {
        try
        {
            // A null text is copied as an empty string.
            Clipboard.SetDataObject(text ?? string.Empty);
        }
        catch
        {
            // Clipboard can throw when another process holds it; ignore in the UI layer.
        }
    }
}
