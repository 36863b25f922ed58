/*
 * Class attribute that places a task type in a category, with an optional sub-category, icon
 * resource key and content-property names. The category string itself is passed to the base
 * CategoryAttribute.
 */
using System;

namespace Jalvivex.Workflows.Contracts.Attributes
{
    /// <summary>
    /// Allowed on classes only, once per class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class WorkflowTaskCategoryAttribute : System.ComponentModel.CategoryAttribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkflowTaskCategoryAttribute"/> class.
        /// </summary>
        /// <param name="category">The category.</param>
        public WorkflowTaskCategoryAttribute(string category)
            : base(category)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkflowTaskCategoryAttribute"/> class.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="subCategory">The sub category.</param>
        public WorkflowTaskCategoryAttribute(string category, string subCategory) : base(category)
        {
            // Only this constructor sets SubCategory; the one-argument form leaves it null.
            SubCategory = subCategory;
        }

        public string SubCategory { get; }
        public bool AddToBasicCollection { get; set; }
        public string IconResourceKey { get; set; }
        public string ContentProperty { get; set; }
        public string AdditionalContentProperty { get; set; }
    }
}
