/*
 * Declares the typed inputs and outputs a task class exchanges. The Type passed to the constructor
 * is fixed, and the other properties are optional named settings.
 */
using System;
using System.ComponentModel;


namespace Jalvivex.Workflows.Contracts.Attributes
{
    /// <summary>
    /// The abstract base allows a single use, but both derived attributes allow several, so a task
    /// can declare many inputs and outputs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public abstract class WorkflowTaskDataExchangeAttributeBase : Attribute
    {
        protected WorkflowTaskDataExchangeAttributeBase(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsOptional { get; set; }
        public bool IsDefault { get; set; }
        public bool IsRequired { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class WorkflowTaskInputDefinitionAttribute : WorkflowTaskDataExchangeAttributeBase
    {
        public WorkflowTaskInputDefinitionAttribute(Type type) : base(type)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class  WorkflowTaskOutputDefinitionAttribute : WorkflowTaskDataExchangeAttributeBase
    {
        public WorkflowTaskOutputDefinitionAttribute(Type type) : base(type)
        {
        }
    }
}
