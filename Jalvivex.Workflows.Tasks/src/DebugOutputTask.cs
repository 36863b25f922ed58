/*
 * Writes a resolved message or the incoming input to the console, optionally in a chosen colour.
 * It also writes the message to the task logger at the configured level. The same value is then
 * stored as the task's custom output variable, so later tasks can read it. Any failure is logged
 * as an error and rethrown to the workflow.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks
{
    [WorkflowTaskCategory("Core", "Logical", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Log.png")]
    [WorkflowTaskInputDefinition(typeof(object), Description = "Can handle objects of any type, you have to address them in the Expression property.", IsDefault = true)]
    [Description("A task that writes the output to the console, log and debug output.")]
    public sealed class DebugOutputTask : ExpressionWorkflowTaskBase
    {
        /// <summary>
        /// Defaults to Information, so a newly added task logs its message unless the level is
        /// changed to None.
        /// </summary>
        private LogLevel _logLevel = LogLevel.Information;
        private ConsoleColor? _color;
        private bool _useVsDebugOutput;

        [Category("0 - Task Specific")]
        [DisplayName("Message")]
        [Description("The message or expression to write to the log and debug output.")]
        public string Message
        {
            get => Expression;
            set => Expression = value;
        }

        // legacy 'Expression' property still deserializable for old workflow definitions,
        // but never persisted or shown in the designer grid
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use Message instead. Kept for loading legacy workflows.")]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        public bool ShouldSerializeExpression()
        {
            return false;
        }

        [Category("0 - Task Specific")]
        [DisplayName("Console Text Color")]
        [Description("The color of the text in the console.")]
        public ConsoleColor? Color
        {
            get => _color;
            set => SetField(ref _color, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Log Level")]
        [Description("The log level of the output.")]
        public LogLevel LogLevel
        {
            get => _logLevel;
            set => SetField(ref _logLevel, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Use Visual Studio Debug Output")]
        [Description("If true, the output will be written to the Visual Studio debug output window. This might have a performance impact.")]
        public bool UseVsDebugOutput
        {
            get => _useVsDebugOutput;
            set => _useVsDebugOutput = value;
        }

        public DebugOutputTask()
        {
            Name = "Write Output Task";
        }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            try
            {
                // When the Message expression resolves to null, for example because it is empty,
                // the task's input is printed instead.
                var vResult = ResolveExpression<object>(true) ?? GetInput(context);
                // The colour is only changed when one is set; a null Color leaves the console's
                // current colour untouched.
                if (Color != null)
                    Console.ForegroundColor = Color.Value;
                Console.WriteLine(vResult);
                if (Color != null)
                    Console.ResetColor();
                if (UseVsDebugOutput)
                    System.Diagnostics.Debug.WriteLine(vResult);

                // LogLevel.None skips the logger but still writes to the console. A null value is
                // logged as a null message rather than the text "null".
                if (LogLevel != LogLevel.None)
                    Logger.Log(LogLevel, vResult?.ToString());
                
                // The value is stored after printing and logging, so it is set only if both of
                // those steps succeeded.
                SetCustomOutputVariable(context, vResult);
            }
            catch (Exception ex)
            {
                // The full exception text, with its stack trace, is logged before the bare throw
                // rethrows the original exception unchanged.
                Logger.LogError(ex.ToString());
                throw;
            }

            return Task.FromResult(true);
        }

        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }
    }
}
