/*
 * Compiles a C# script once during setup and runs it on every execution, handing it the workflow's
 * current variables. DoSetupAsync builds script options with a fixed set of references and creates
 * the Roslyn script typed against the nested Globals class. DoAsync calls ExecuteCSharpScript,
 * which copies each context entry into an ExpandoObject exposed as DataContext and returns the
 * script's return value. That value becomes the task's output, or the caught exception does when
 * CaptureException is set. Setup must run before execution, because the script object only exists
 * after DoSetupAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Services;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core Extensions",
        "Runtime",
        ContentProperty = nameof(Script))]
    [WorkflowTaskOutputDefinition(typeof(object),
        Description = "Any type of object that the script can put out.",
        IsDefault = true)]
    [Description("A task that executes a C# script")]
    public sealed class ExecuteScriptTask : WorkflowTaskBase
    {
        #region Fields

        private string _script;
        /// <summary>
        /// Script created in DoSetupAsync and reused by every run; it stays null until setup has
        /// run, which makes ExecuteCSharpScript throw InvalidOperationException.
        /// </summary>
        private Script<object> _scriptToRun;

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets the script.
        /// </summary>
        /// <value>
        ///     The script.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Script")]
        [Description("The C# script to execute. Note: To access the Data-Stream use DataContext.<PropertyName>")]
        public string Script
        {
            get => _script;
            set => SetField(ref _script, value);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether or not an exception should be captured.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Capture Exceptions")]
        [Description("If set to true, the exception will be captured and returned as result.")]
        public bool CaptureException { get; set; }

        #endregion

        public ExecuteScriptTask()
        {
            Name = "Execute Script Task";
        }

        /// <inheritdoc />
        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            object result;

            try
            {
                result = await ExecuteCSharpScript(context);
            }
            catch (Exception ex)
            {
                // With CaptureException true, a failing script does not fail the task; the
                // exception object itself is written as the output, so later tasks must check its
                // type.
                if (CaptureException)
                {
                    result = ex;
                }
                else
                {
                    throw;
                }
            }

            SetOutput(context, result, true);
            Logger.LogDebug("Variable {OutputVariable} - Set to '{Result}'", CustomOutputVariableName, result);

            // Reached only when no exception escaped, so a returned true says nothing about what
            // the script produced.
            return true;
        }

        private async Task<object> ExecuteCSharpScript(IWorkflowDataContext context)
        {
            if (_scriptToRun == null)
            {
                throw new InvalidOperationException("Script not initialized, run StartAsync() first");
            }

            // A fresh ExpandoObject per run keeps values from one run out of the next, and because
            // it holds copies, assignments made inside the script are not written back to the
            // workflow context.
            var dataContext = new ExpandoObject();
            // Adding pairs through ExpandoObject's ICollection interface creates one dynamic
            // member per key, so a context entry named Count becomes DataContext.Count inside the
            // script.
            ICollection<KeyValuePair<string, object>> dataContextLookup = dataContext;

            var dict = context.GetAll();
            foreach (var kv in dict)
            {
                dataContextLookup.Add(kv);
            }

            // Globals is the globalsType handed to CSharpScript.Create, so its public field
            // DataContext is visible to the script as a top-level identifier.
            var globals = new Globals { DataContext = dataContext };

            var result = await _scriptToRun.RunAsync(globals);

            // ReturnValue is the value of the script's final expression or return statement, or
            // null when the script produces none.
            return result.ReturnValue;
        }

        private static PortableExecutableReference GetMetadataReference(Type type)
        {
            return MetadataReference.CreateFromFile(type.Assembly.Location);
        }

        private static PortableExecutableReference GetRuntimeSpecificReference()
        {
            return MetadataReference.CreateFromFile(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "netstandard.dll"));
        }

        /// <inheritdoc />
        protected override Task<bool> DoSetupAsync()
        {
            // The assemblies holding these types are referenced so scripts can use file I/O, LINQ
            // and the dynamic binder (RuntimeBinderException and DynamicAttribute come from the
            // assemblies that dynamic code needs).
            var references = new List<MetadataReference>
                {
                    typeof(Path).CreateMetadataReference()
                    , typeof(RuntimeBinderException).CreateMetadataReference()
                    , typeof(Queryable).CreateMetadataReference()
                    , typeof(Enumerable).CreateMetadataReference()
                    , typeof(DynamicAttribute).CreateMetadataReference()
                };

            var scriptOptions = ScriptOptions.Default.AddReferences(references);
            scriptOptions = scriptOptions.AddImports("System.IO")
                .AddImports("System.Linq")
                .AddImports("System.Linq.Queryable");

            // Passing typeof(Globals) as globalsType lets the script see Globals members, and the
            // same type must be used when RunAsync supplies the globals instance.
            _scriptToRun = CSharpScript.Create(Script, scriptOptions, globalsType: typeof(Globals));
            // Compiling here means the compilation cost is paid during setup, and each later
            // RunAsync reuses the compiled script.
            _scriptToRun.Compile();
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        protected override Task<bool> DoTearDownAsync()
        {
            // Nothing is released, so the compiled script stays in _scriptToRun for the next run.
            return Task.FromResult(true);
        }

        #region Helper Class

        /// <summary>
        ///     Inside of the script can access this
        /// </summary>
        public class Globals
        {
            /// <summary>
            ///     The data context handed into the script.
            /// </summary>
            public dynamic DataContext;
        }

        #endregion
    }
}
