/*
 * Keyed store of values for a workflow run. Values are addressed by string key or by value type,
 * through typed Get, TryGet, Has and GetOrCreate accessors. Each context belongs to one workflow
 * and carries a settable session identifier. MergeFrom and Clone combine or duplicate contexts,
 * and WorkflowDataContextKeys lists the reserved string keys.
 */
using System;
using System.Collections.Generic;

namespace Jalvivex.Workflows.Contracts
{
    /// <summary>
    /// Represents the interface for a workflow data context.
    /// </summary>
    public interface IWorkflowDataContext
    {
        /// <summary>
        /// Gets or sets the value using the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        object this[string key] { get; set; }

        /// <summary>
        /// Gets or sets the value using the specified value type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        object this[Type type] { get; set; }

        /// <summary>
        /// Gets or sets the session identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        Guid SessionIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the workflow.
        /// </summary>
        /// <value>
        /// The workflow.
        /// </value>
        IWorkflow Workflow { get; }

        /// <summary>
        /// A read-only identifier, distinct from the settable SessionIdentifier.
        /// </summary>
        Guid Id { get; }

        void Set(object value, string customKey = null);
        T Get<T>(string customKey = null);
        object Get(Type type, string customKey = null);
        object Get(string customKey);
        T GetOrCreate<T>(string tag = "", string customKey = null);
        T TryGet<T>(string customKey = null);
        bool Has<T>(string customKey = null);
        IDictionary<string, object> GetAll();
        void Clear();
        void MergeFrom(IWorkflowDataContext context);
        IWorkflowDataContext Clone();
        object TryGet(Type type, string customKey = null);
        object TryGet(string customKey);
        bool Has(string customKey);
    }
}
