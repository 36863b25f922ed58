/*
 * Documents how a task is used, with an optional example. A class may carry several of these, and
 * because Inherited is false, reflection on a subclass does not return its base class's entries.
 */
using System;

namespace Jalvivex.Workflows.Contracts.Attributes
{
    /// <summary>
    /// Indicates the usage of a task
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class WorkflowTaskUsageAttribute : Attribute
    {
        public WorkflowTaskUsageAttribute(string usage)
        {
            Usage = usage;
        }

        /// <summary>
        /// Gets the Usage of this Task.
        /// </summary>
                public string Usage { get; }
        /// <summary>
        /// Gets or sets the Example of the usage of this Task.
        /// </summary>
        public string Example
        {
            get;
            set;
        }
    }
}
