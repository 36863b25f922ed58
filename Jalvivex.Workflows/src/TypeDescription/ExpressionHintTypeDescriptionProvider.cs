/*
 * Adds a hint that a string property accepts '='-prefixed expressions to the descriptions the
 * component model reports for it. The provider wraps whatever descriptor its parent returns, and
 * that descriptor rewrites each property collection, swapping qualifying string properties for
 * HintedPropertyDescriptor. The hinted descriptor forwards values and metadata to the original and
 * changes only the description text. Properties excluded by name, marked with
 * NoExpressionAttribute, flagged as passwords or hidden from browsing keep their original
 * descriptor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.TypeDescription;

public sealed class ExpressionHintTypeDescriptionProvider : TypeDescriptionProvider
{
    /// <summary>
    /// Without an explicit parent the provider chains to the one registered for object, so lookups
    /// start from the default reflection-based descriptions.
    /// </summary>
    public ExpressionHintTypeDescriptionProvider() : base(TypeDescriptor.GetProvider(typeof(object)))
    {
    }

    public ExpressionHintTypeDescriptionProvider(TypeDescriptionProvider parent) : base(parent)
    {
    }

    public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
    {
        var raw = base.GetTypeDescriptor(objectType, instance);
        // A null descriptor from the parent is passed through as null rather than wrapped.
        return raw != null ? new ExpressionHintTypeDescriptor(raw) : null;
    }
}

/// <summary>
///     Forwards all descriptor calls to the wrapped parent, replacing eligible property
///     descriptors with <see cref="HintedPropertyDescriptor" /> which augments the Description
///     without affecting any other behavior (cloning, validation, value access...).
/// </summary>
internal sealed class ExpressionHintTypeDescriptor : CustomTypeDescriptor
{
    internal const string Hint = "Supports expressions (prefix with '=').";

    /// <summary>
    /// Ordinal comparison means only these exact casings are excluded.
    /// </summary>
    private static readonly HashSet<string> ExcludedNames = new(StringComparer.Ordinal)
    {
        "Name",
        "CustomInputVariableName",
        "CustomOutputVariableName",
        "LastErrorMessage"
    };

    public ExpressionHintTypeDescriptor(ICustomTypeDescriptor parent) : base(parent)
    {
    }

    public override PropertyDescriptorCollection GetProperties() => Wrap(base.GetProperties());

    public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) =>
        Wrap(base.GetProperties(attributes));

    /// <summary>
    /// Builds a new array of the same length and order, so only the chosen entries differ from the
    /// source, and returns the result read-only.
    /// </summary>
    private static PropertyDescriptorCollection Wrap(PropertyDescriptorCollection src)
    {
        var arr = new PropertyDescriptor[src.Count];
        for (var i = 0; i < src.Count; i++)
        {
            var pd = src[i];
            arr[i] = NeedsHint(pd) ? new HintedPropertyDescriptor(pd) : pd;
        }

        return new PropertyDescriptorCollection(arr, readOnly: true);
    }

    /// <summary>
    /// Non-string properties are rejected first, then names in ExcludedNames, then the attribute
    /// opt-outs.
    /// </summary>
    private static bool NeedsHint(PropertyDescriptor pd)
    {
        if (pd.PropertyType != typeof(string))
            return false;
        if (ExcludedNames.Contains(pd.Name))
            return false;
        if (pd.Attributes[typeof(NoExpressionAttribute)] != null)
            return false;
        // The Type indexer yields the attribute's default instance when the property has none, and
        // those defaults are Password false and Browsable true, so only explicitly marked
        // properties are excluded.
        if (pd.Attributes[typeof(PasswordPropertyTextAttribute)] is PasswordPropertyTextAttribute
            {
                Password: true
            })
            return false;
        if (pd.Attributes[typeof(BrowsableAttribute)] is BrowsableAttribute { Browsable: false })
            return false;

        return true;
    }
}

/// <summary>
///     Delegates every Get/Set to the inner descriptor; only <see cref="Description" /> and the
///     <see cref="DescriptionAttribute" /> inside the attribute collection are patched (lazily,
///     and only once - the result attribute collection is cached).
/// </summary>
internal sealed class HintedPropertyDescriptor : PropertyDescriptor
{
    private readonly PropertyDescriptor _inner;
    /// <summary>
    /// Built on the first read of Attributes and reused afterwards, so later changes to the inner
    /// descriptor's attributes are not seen.
    /// </summary>
    private AttributeCollection _patchedAttributes;

    public HintedPropertyDescriptor(PropertyDescriptor inner) : base(inner)
    {
        _inner = inner;
    }

    /// <summary>
    /// Reads the inner description on every call, unlike Attributes, and produces the same hinted
    /// text as the patched DescriptionAttribute.
    /// </summary>
    public override string Description => BuildHintedDescription(_inner.Description);

    public override AttributeCollection Attributes
    {
        get
        {
            if (_patchedAttributes != null)
                return _patchedAttributes;

            var original = _inner.Attributes;
            var copy = new Attribute[original.Count];
            var hasDescAttr = false;

            for (var i = 0; i < original.Count; i++)
            {
                var attr = original[i];
                if (attr is DescriptionAttribute d)
                {
                    // Each DescriptionAttribute is replaced by a new one carrying the hinted text;
                    // every other attribute is copied by reference.
                    copy[i] = new DescriptionAttribute(BuildHintedDescription(d.Description));
                    hasDescAttr = true;
                }
                else
                {
                    copy[i] = attr;
                }
            }

            if (!hasDescAttr)
            {
                // guarantee at least one Description
                var extended = new Attribute[copy.Length + 1];
                Array.Copy(copy, extended, copy.Length);
                // The bare hint here matches what Description returns when the inner description
                // is empty.
                extended[copy.Length] = new DescriptionAttribute(ExpressionHintTypeDescriptor.Hint);
                copy = extended;
            }

            _patchedAttributes = new AttributeCollection(copy);
            return _patchedAttributes;
        }
    }

    /// <summary>
    /// Example: "The path to watch." is trimmed to "The path to watch" and becomes "The path to
    /// watch. Supports expressions (prefix with '=')."; null, empty or whitespace text becomes the
    /// hint alone, and text already containing the hint is returned unchanged, so wrapping twice
    /// does not repeat it.
    /// </summary>
    private static string BuildHintedDescription(string original)
    {
        var src = original ?? string.Empty;
        if (src.IndexOf(ExpressionHintTypeDescriptor.Hint, StringComparison.Ordinal) >= 0)
            return src;
        return string.IsNullOrWhiteSpace(src)
            ? ExpressionHintTypeDescriptor.Hint
            : src.TrimEnd('.', ' ') + ". " + ExpressionHintTypeDescriptor.Hint;
    }

    /// <summary>
    /// The remaining members delegate to the inner descriptor, so values are read, written, reset
    /// and serialized exactly as they would be without the hint.
    /// </summary>
    public override Type ComponentType => _inner.ComponentType;
    public override bool IsReadOnly => _inner.IsReadOnly;
    public override Type PropertyType => _inner.PropertyType;
    public override string Category => _inner.Category;
    public override string DisplayName => _inner.DisplayName;

    public override bool CanResetValue(object component) => _inner.CanResetValue(component);
    public override object GetValue(object component) => _inner.GetValue(component);
    public override void ResetValue(object component) => _inner.ResetValue(component);
    public override void SetValue(object component, object value) => _inner.SetValue(component, value);
    public override bool ShouldSerializeValue(object component) => _inner.ShouldSerializeValue(component);
}
