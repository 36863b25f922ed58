/*
 * Turns editor state into plain-text descriptions for an AI prompt: a catalog of the tasks and
 * triggers the editor offers, and a line-per-node summary of the current workflow. Both use
 * GetEditableProperties to find, by reflection, the simple settable properties a task adds beyond
 * WorkflowTaskBase and the common set. Full type names are the identifiers:
 * GetAvailableTaskPrototypes keys prototypes by them, and the summary prints them as each node's
 * type. Free text goes through Sanitize so each entry stays on one line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Tasks;
using Jalvivex.Workflows.UI.Core.ViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.TriggerViewModel;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.UI.Core.Ai;

public sealed class AiWorkflowCatalogBuilder
{
	/// <summary>
	/// Names left out of per-task property lists; the summary reports the two custom variable names
	/// separately as inputVariable and outputVariable.
	/// </summary>
	private static readonly HashSet<string> CommonProperties = new HashSet<string>(StringComparer.Ordinal)
	{
		"Name",
		"CustomInputVariableName",
		"CustomOutputVariableName",
		"UseGlobalVariable",
		"UseParentVariable",
		"UseGlobalScopeForInput",
		"UseGlobalScopeForOutput",
		"UseParentScopeForInput",
		"UseParentScopeForOutput",
		"PreActionInterval",
		"PostActionInterval",
		"ExecuteExpressionOnLocalScope"
	};

	/// <summary>
	/// Every public instance property name of WorkflowTaskBase, computed once; properties with
	/// these names are dropped even when a derived task redeclares them.
	/// </summary>
	private static readonly HashSet<string> BaseProperties = new HashSet<string>(from p in typeof(WorkflowTaskBase).GetProperties(BindingFlags.Instance | BindingFlags.Public)
		select p.Name, StringComparer.Ordinal);

	public static IReadOnlyDictionary<string, NodeViewModelBase> GetAvailableTaskPrototypes(EditorViewModel editor)
	{
		TaskNodeViewModel[] array = editor.AvailableTasks.ToArray();
		Dictionary<string, NodeViewModelBase> dictionary = new Dictionary<string, NodeViewModelBase>(StringComparer.Ordinal);
		NodeViewModelBase[] array2 = array.Concat<NodeViewModelBase>(editor.AvailableTriggers.ToArray()).ToArray();
		foreach (NodeViewModelBase nodeViewModelBase in array2)
		{
			// The node's TaskType wins, else its instance's runtime type; nodes with neither,
			// Start and group tasks, and types without a full name are skipped.
			Type type = nodeViewModelBase?.TaskType ?? nodeViewModelBase?.TaskInstance?.GetType();
			if (!(type == null) && !(type == typeof(StartTask)) && !(type == typeof(NodeGroupTask)) && type.FullName != null)
			{
				// Tasks are visited before triggers, so a trigger prototype of the same full type
				// name overwrites the task entry.
				dictionary[type.FullName] = nodeViewModelBase;
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Writes tasks first, then triggers under their own heading; each group is sorted ordinally by
	/// full type name, and the heading appears only when at least one trigger exists.
	/// </summary>
	public string BuildTaskCatalog(EditorViewModel editor)
	{
		StringBuilder stringBuilder = new StringBuilder();
		IReadOnlyDictionary<string, NodeViewModelBase> availableTaskPrototypes = GetAvailableTaskPrototypes(editor);
		foreach (KeyValuePair<string, NodeViewModelBase> item in availableTaskPrototypes
			.Where((KeyValuePair<string, NodeViewModelBase> x) => !(x.Value is TriggerNodeViewModel))
			.OrderBy((KeyValuePair<string, NodeViewModelBase> x) => x.Key, StringComparer.Ordinal))
		{
			AppendTask(stringBuilder, item.Key, item.Value);
		}
		KeyValuePair<string, NodeViewModelBase>[] array = availableTaskPrototypes
			.Where((KeyValuePair<string, NodeViewModelBase> x) => x.Value is TriggerNodeViewModel)
			.OrderBy((KeyValuePair<string, NodeViewModelBase> x) => x.Key, StringComparer.Ordinal)
			.ToArray();
		if (array.Length != 0)
		{
			stringBuilder.AppendLine("## Trigger catalog");
			stringBuilder.AppendLine("Triggers start the workflow. They have no input, a single output 'Task' and must be connected to the Start node ('start'). Time spans are given in milliseconds unless the property description says otherwise.");
			stringBuilder.AppendLine();
			KeyValuePair<string, NodeViewModelBase>[] array2 = array;
			for (int i = 0; i < array2.Length; i++)
			{
				KeyValuePair<string, NodeViewModelBase> keyValuePair = array2[i];
				AppendTask(stringBuilder, keyValuePair.Key, keyValuePair.Value);
			}
		}
		return stringBuilder.ToString();
	}

	public string BuildCurrentWorkflowSummary(EditorViewModel editor)
	{
		StringBuilder stringBuilder = new StringBuilder();
		NodeViewModelBase[] array = editor.Nodes.ToArray();
		ConnectionViewModel[] connections = editor.Connections.ToArray();
		NodeViewModelBase[] array2 = array;
		foreach (NodeViewModelBase node in array2)
		{
			if (node is NodeGroupViewModel || node.TaskInstance == null)
			{
				continue;
			}
			// Start is named 'start' and others 'existing:' plus their Identifier, so the model
			// can refer to nodes already placed.
			string text = ((node is StartNodeViewModel) ? "start" : ("existing:" + node.TaskInstance.Identifier));
			string fullName = node.TaskInstance.GetType().FullName;
			StringBuilder stringBuilder2 = stringBuilder.Append("- id: ").Append(text).Append(" | type: ").Append(fullName)
				.Append(" | name: ")
				.Append(Sanitize(node.TaskInstance.Name));
			if (node is TriggerNodeViewModel)
			{
				stringBuilder2.Append(" | kind: trigger");
			}
			// Lists each unconnected output title once, with 'Out' for untitled ones; free outputs
			// untitled, untitled and 'Error' give 'Out, Error'.
			string[] array3 = node.Output.Where((ConnectorViewModel o) => !o.IsConnected).Select((ConnectorViewModel o) => o.Title ?? "Out").Distinct()
				.ToArray();
			if (array3.Length != 0)
			{
				stringBuilder2.Append(" | free outputs: ").Append(string.Join(", ", array3));
			}
			if (!(node is StartNodeViewModel))
			{
				string[] array4 = DescribeCurrentValues(node.TaskInstance);
				if (array4.Length != 0)
				{
					stringBuilder2.Append(" | properties: ").Append(string.Join(", ", array4));
				}
			}
			// Outgoing links name the source connector and the target's sanitized display name,
			// not its id; links without a target task are omitted.
			string[] array5 = connections.Where((ConnectionViewModel c) => c.Source?.Node == node && c.Target?.Node?.TaskInstance != null).Select((ConnectionViewModel c) => (c.Source.Title ?? "Out") + " -> " + Sanitize(c.Target.Node.TaskInstance.Name))
				.ToArray();
			if (array5.Length != 0)
			{
				stringBuilder2.Append(" | connected: ").Append(string.Join("; ", array5));
			}
			stringBuilder2.AppendLine();
		}
		if (stringBuilder.Length != 0)
		{
			return stringBuilder.ToString();
		}
		// Start gets a line whenever it has a task instance, so this text appears only when no
		// node qualified at all.
		return "(the workflow is empty apart from the Start node)";
	}

	private static string[] DescribeCurrentValues(IWorkflowTaskBase instance)
	{
		Type type = instance.GetType();
		List<string> list = new List<string>();
		string[] array = new string[2] { "CustomInputVariableName", "CustomOutputVariableName" };
		foreach (string name in array)
		{
			// Read by name first because GetEditableProperties excludes both as common properties;
			// the 'Input' check maps CustomInputVariableName to inputVariable.
			if (type.GetProperty(name)?.GetValue(instance) is string text && !string.IsNullOrWhiteSpace(text))
			{
				list.Add((name.Contains("Input") ? "inputVariable" : "outputVariable") + "=" + Truncate(text));
			}
		}
		foreach (PropertyInfo item in GetEditableProperties(type))
		{
			object obj;
			try
			{
				obj = item.GetValue(instance);
			}
			catch
			{
				// A getter that throws is skipped instead of failing the whole summary.
				continue;
			}
			// Nulls and empty strings are omitted; other values use invariant culture, so 1.5
			// prints as '1.5' whatever the UI culture.
			if (obj != null && (!(obj is string text2) || text2.Length != 0))
			{
				string value = (obj as string) ?? Convert.ToString(obj, CultureInfo.InvariantCulture);
				list.Add(item.Name + "=" + Truncate(value));
			}
		}
		return list.ToArray();
	}

	private static string Truncate(string? text)
	{
		text = Sanitize(text);
		// Sanitizes, then caps at 80 characters: a 100-character value becomes its first 77
		// characters plus '...', exactly 80.
		if (text.Length <= 80)
		{
			return text;
		}
		return text.Substring(0, 77) + "...";
	}

	private static void AppendTask(StringBuilder builder, string typeName, NodeViewModelBase prototype)
	{
		// Attributes and properties come from the instance's runtime type, while the header shows
		// the dictionary key, which may come from TaskType instead.
		Type type = prototype.TaskInstance.GetType();
		builder.Append("### ").Append(typeName).AppendLine();
		builder.Append("display name: ").Append(Sanitize(prototype.TaskInstance.Name))
			.AppendLine();
		if (prototype is TriggerNodeViewModel)
		{
			builder.AppendLine("kind: trigger");
		}
		// When several Description attributes apply, the last one returned is used.
		DescriptionAttribute descriptionAttribute = type.GetCustomAttributes<DescriptionAttribute>().LastOrDefault();
		if (!string.IsNullOrWhiteSpace(descriptionAttribute?.Description))
		{
			builder.Append("description: ").Append(Sanitize(descriptionAttribute.Description))
				.AppendLine();
		}
		WorkflowTaskCategoryAttribute customAttribute = type.GetCustomAttribute<WorkflowTaskCategoryAttribute>();
		if (customAttribute != null)
		{
			builder.Append("category: ").Append(customAttribute.Category);
			if (!string.IsNullOrWhiteSpace(customAttribute.SubCategory))
			{
				builder.Append('/').Append(customAttribute.SubCategory);
			}
			builder.AppendLine();
		}
		// Distinct non-blank titles; a prototype with no titled outputs is listed with a single
		// 'Out'.
		string[] array = (from t in (from o in prototype.Output
				select o.Title).Distinct()
			where !string.IsNullOrWhiteSpace(t)
			select t).ToArray();
		builder.Append("outputs: ").Append((array.Length != 0) ? string.Join(", ", array) : "Out")
			.AppendLine();
		AppendDataExchange(builder, "accepts input", type.GetCustomAttributes<WorkflowTaskInputDefinitionAttribute>());
		AppendDataExchange(builder, "emits output", type.GetCustomAttributes<WorkflowTaskOutputDefinitionAttribute>());
		// Each usage attribute may add a 'use when' line, an 'example' line, both or neither.
		foreach (WorkflowTaskUsageAttribute customAttribute2 in type.GetCustomAttributes<WorkflowTaskUsageAttribute>())
		{
			if (!string.IsNullOrWhiteSpace(customAttribute2.Usage))
			{
				builder.Append("use when: ").Append(Sanitize(customAttribute2.Usage))
					.AppendLine();
			}
			if (!string.IsNullOrWhiteSpace(customAttribute2.Example))
			{
				builder.Append("example: ").Append(Sanitize(customAttribute2.Example))
					.AppendLine();
			}
		}
		PropertyInfo[] array2 = GetEditableProperties(type).ToArray();
		if (array2.Length != 0)
		{
			builder.AppendLine("properties:");
			PropertyInfo[] array3 = array2;
			foreach (PropertyInfo propertyInfo in array3)
			{
				builder.Append("  - ").Append(propertyInfo.Name).Append(" (")
					.Append(DescribeType(propertyInfo.PropertyType))
					.Append(')');
				string description = propertyInfo.GetCustomAttribute<DescriptionAttribute>()?.Description;
				if (!string.IsNullOrWhiteSpace(description))
				{
					builder.Append(": ").Append(Sanitize(description));
				}
				builder.AppendLine();
			}
		}
		builder.AppendLine();
	}

	private static void AppendDataExchange(StringBuilder builder, string label, IEnumerable<WorkflowTaskDataExchangeAttributeBase> attributes)
	{
		string[] array = attributes.Select(delegate(WorkflowTaskDataExchangeAttributeBase a)
		{
			// An exchange without a type reads as 'object'; a string input described as 'file
			// path' reads 'String – file path'.
			string text = a.Type?.Name ?? "object";
			if (!string.IsNullOrWhiteSpace(a.Description))
			{
				text = text + " – " + Sanitize(a.Description);
			}
			return text;
		}).ToArray();
		if (array.Length != 0)
		{
			builder.Append(label).Append(": ").Append(string.Join("; ", array))
				.AppendLine();
		}
	}

	public static IEnumerable<PropertyInfo> GetEditableProperties(Type type)
	{
		// Grouping by name keeps one entry for a property hidden with 'new', taking the
		// declaration from the most derived type, which has the greatest InheritanceDepth.
		IEnumerable<PropertyInfo> source = from g in type.GetProperties(BindingFlags.Instance | BindingFlags.Public).GroupBy((PropertyInfo p) => p.Name, StringComparer.Ordinal)
			select g.OrderByDescending((PropertyInfo p) => InheritanceDepth(p.DeclaringType)).First();
		foreach (PropertyInfo propertyInfo in source)
		{
			// A missing Browsable attribute counts as browsable; only an explicit Browsable(false)
			// excludes the property.
			if (!(propertyInfo.SetMethod == null) && propertyInfo.SetMethod.IsPublic && propertyInfo.GetIndexParameters().Length == 0 && !CommonProperties.Contains(propertyInfo.Name) && !BaseProperties.Contains(propertyInfo.Name) && propertyInfo.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false && propertyInfo.GetCustomAttribute<JsonIgnoreAttribute>() == null && propertyInfo.GetCustomAttribute<ObsoleteAttribute>() == null && IsSupportedPropertyType(propertyInfo.PropertyType))
			{
				yield return propertyInfo;
			}
		}
	}

	private static int InheritanceDepth(Type? type)
	{
		// Counts the type and each ancestor: object gives 1, a class deriving directly from object
		// gives 2, and null gives 0.
		int num = 0;
		while (type != null)
		{
			num++;
			type = type.BaseType;
		}
		return num;
	}

	public static bool IsSupportedPropertyType(Type type)
	{
		Type type2 = Nullable.GetUnderlyingType(type) ?? type;
		if (type2 == typeof(string) || type2.IsPrimitive || type2.IsEnum || type2 == typeof(decimal) || type2 == typeof(TimeSpan) || type2 == typeof(DateTime) || type2 == typeof(Guid))
		{
			return true;
		}
		// Only single-argument generic enumerables of string such as List<string> pass; string[]
		// is not a generic type and is rejected, and string itself never reaches here.
		if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type2) && type2.IsGenericType && type2.GetGenericArguments().Length == 1)
		{
			return type2.GetGenericArguments()[0] == typeof(string);
		}
		return false;
	}

	private static string DescribeType(Type type)
	{
		// Enums list their names, as 'enum: A|B'; other types use the lower-cased CLR name, so int
		// becomes 'int32' and TimeSpan 'timespan'.
		Type type2 = Nullable.GetUnderlyingType(type) ?? type;
		if (type2.IsEnum)
		{
			return "enum: " + string.Join("|", Enum.GetNames(type2));
		}
		if (type2 == typeof(string))
		{
			return "string, expression-capable";
		}
		// Any enumerable reaching here is called 'string array', since only string element types
		// pass IsSupportedPropertyType.
		if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type2) && type2 != typeof(string))
		{
			return "string array";
		}
		return type2.Name.ToLowerInvariant();
	}

	private static string Sanitize(string? text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return string.Empty;
		}
		// Line breaks become spaces and one pass collapses double spaces: 'a\r\nb' becomes 'a  b',
		// then 'a b'.
		return text.Replace("\r", " ").Replace("\n", " ").Replace("  ", " ")
			.Trim();
	}
}
