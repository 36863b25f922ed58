/*
 * Starts an operating-system process from the task's settings, optionally captures its standard
 * output and error, and emits both the Process and a ProcessExecutionResult summary. FileName
 * shares storage with the hidden legacy Expression property; the other settings are fields set
 * through SetField. The UseShellExecute and RedirectConsoleOutput setters keep each other
 * consistent, because redirecting the console needs shell execute off. DoAsync builds the start
 * info from resolved expressions, starts the process and optionally waits for it. It then either
 * leaves the process to downstream tasks or, with AutoDispose, runs the children itself and
 * disposes the process afterwards.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Contracts.Constants;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// A task that runs a process.
    /// </summary>
    [WorkflowTaskCategory("Task", "Environment & Operating System", IconResourceKey = "Jalvivex.Workflows.Tasks.Assets.Process.png", ContentProperty = nameof(FileName), AdditionalContentProperty = nameof(Arguments))]
    [WorkflowTaskOutputDefinition(typeof(Process), Description = "Provides the created Process object.", IsDefault = false)]
    [WorkflowTaskOutputDefinition(typeof(ProcessExecutionResult), Description = "Provides an object that contains additional data such as console outputs.", IsDefault = true)]
    [Description("A task that executes a shell command")]
    public class ShellExecuteTask : ExpressionWorkflowTaskBase
    {
        #region Hidden Base Members
        /// <summary>
        /// Gets or sets the expression - hidden from UI but kept for backward compatibility with legacy workflows.
        /// Existing workflows with "Expression": or "expression": in JSON will still map to this property.
        /// </summary>
        [System.Obsolete("Use FileName instead. Kept for loading legacy workflows.")]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }
        /// <summary>
        /// Prevents the Expression property from being serialized when set to the default value.
        /// This ensures clean serialization while maintaining backward compatibility.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            // Returning false means Expression is never written to JSON, so the path is saved
            // once, under FileName.
            return false;
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// The executable or document associated with the process.
        /// Mapped to the base Expression property for serialization and expression evaluation.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("File Name")]
        [Description("The executable or document to start.")]
        public string FileName
        {
            // FileName is the task's expression, so ResolveExpression in DoAsync evaluates it when
            // the process is started.
            get => base.Expression;
            set => base.Expression = value;
        }
        /// <summary>
        /// Disables RedirectConsoleOutput and CreateNoWindow.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Use Shell Execute")]
        [Description("Use Shell Execute - Disables RedirectConsoleOutput and CreateNoWindow")]
        public bool UseShellExecute
        {
            get => _useShellExecute;
            set
            {
                // The new value is stored first; the assignments below then go through their own
                // setters.
                SetField(ref _useShellExecute, value, nameof(UseShellExecute));
                // Only true triggers this: redirection and no-window are cleared because
                // redirecting requires shell execute off. The RedirectConsoleOutput setter only
                // reacts to true, so assigning false here does not call back into this setter.
                // Setting false leaves both options as they are.
                if (value)
                {
                    // Disable other options
                    RedirectConsoleOutput = false;
                    CreateNoWindow = false;
                }
            }
        }

        /// <summary>
        /// The arguments
        /// </summary>
        /// <value>
        /// The arguments.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Arguments")]
        [Description("The arguments")]
        public string Arguments
        {
            get => _arguments;
            set => SetField(ref _arguments, value, nameof(Arguments));
        }

        /// <summary>
        /// The working directory
        /// </summary>
        /// <value>
        /// The working directory.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Working Directory")]
        [Description("The working directory")]
        public string WorkingDirectory
        {
            get => _workingDirectory;
            set => SetField(ref _workingDirectory, value, nameof(WorkingDirectory));
        }

        /// <summary>
        /// Load User Profile
        /// </summary>
        /// <value>
        ///   <c>true</c> if [load user profile]; otherwise, <c>false</c>.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Load User Profile")]
        [Description("Load User Profile")]
        public bool LoadUserProfile
        {
            get => _loadUserProfile;
            set => SetField(ref _loadUserProfile, value, nameof(LoadUserProfile));
        }

        /// <summary>
        /// Create No Window
        /// </summary>
        /// <value>
        ///   <c>true</c> if [create no window]; otherwise, <c>false</c>.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Create No Window")]
        [Description("Create No Window")]
        public bool CreateNoWindow
        {
            get => _createNoWindow;
            set => SetField(ref _createNoWindow, value, nameof(CreateNoWindow));
        }

        /// <summary>
        /// Gets or sets the window style.
        /// </summary>
        /// <value>
        /// The window style.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Window Style")]
        [Description("Window Style")]
        public ProcessWindowStyle WindowStyle
        {
            get => _windowStyle;
            set => SetField(ref _windowStyle, value, nameof(WindowStyle));
        }

        /// <summary>
        /// The password
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Password")]
        [Description("The password")]
        public string Password
        {
            // Kept as plain text; DoAsync resolves it and passes it to
            // ProcessStartInfo.PasswordInClearText.
            get => _password;
            set => SetField(ref _password, value, nameof(Password));
        }

        /// <summary>
        /// The name user
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("User Name")]
        [Description("The user name")]
        public string UserName
        {
            get => _userName;
            set => SetField(ref _userName, value, nameof(UserName));
        }

        /// <summary>
        /// The domain
        /// </summary>
        /// <value>
        /// The domain.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Domain")]
        [Description("The domain")]
        public string Domain
        {
            get => _domain;
            set => SetField(ref _domain, value, nameof(Domain));
        }

        /// <summary>
        /// Gets or sets a value indicating whether [wait for exit].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [wait for exit]; otherwise, <c>false</c>.
        /// </value>
        [Category("0 - Task Specific")]
        [DisplayName("Wait For Exit")]
        [Description("Wait For Exit")]
        public bool WaitForExit { get => _waitForExit; set => SetField(ref _waitForExit, value, nameof(WaitForExit)); }

        /// <summary>
        /// Gets or sets a value indicating whether the task is responsible for disposing the Process object.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Auto Dispose")]
        [Description("Auto Dispose")]
        public bool AutoDispose { get => _autoDispose; set => SetField(ref _autoDispose, value, nameof(AutoDispose)); }

        /// <summary>
        /// Redirects the standard output of the application. This requires starting the process with UseShellExecute set to false.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Redirect Console Output")]
        [Description("Redirect Console Output - Disables UseShellExecute and enables CreateNoWindow.")]
        public bool RedirectConsoleOutput
        {
            get => _redirectConsoleOutput;
            set
            {
                SetField(ref _redirectConsoleOutput, value, nameof(RedirectConsoleOutput));
                // Only true triggers this: shell execute is switched off and no window is created.
                // Assigning UseShellExecute false does not re-enter this setter, because that
                // setter only acts on true.
                if(value)
                {
                    UseShellExecute = false;
                    CreateNoWindow = true;
                }
            }
        }
        #endregion
        /// <summary>
        /// initializes a new instance of the <see cref="ShellExecuteTask"/> class.
        /// </summary>
        public ShellExecuteTask()
        {
            Name = "Create Process Task";
        }

        #region Overrides of WorkflowTaskBase

        /// <summary>
        /// Does the setup.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoSetupAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Does the actual work.
        /// </summary>
        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // Every string setting except the file name goes through Resolve, so each one can be a
            // literal or an expression. The file name comes from ResolveExpression, that is, the
            // value held in FileName.
            var startInfo = new ProcessStartInfo
            {
                FileName = ResolveExpression<string>()!,
                UseShellExecute = UseShellExecute,
                Arguments = Resolve<string? >(Arguments),
                WorkingDirectory = Resolve<string? >(WorkingDirectory),
                UserName = Resolve<string? >(UserName),
                WindowStyle = WindowStyle,
                CreateNoWindow = CreateNoWindow,
                // Report standard output to process stream
                RedirectStandardOutput = RedirectConsoleOutput,
                // Report error output to process stream
                RedirectStandardError = RedirectConsoleOutput
            };
            // Domain, password and user profile exist only on Windows; elsewhere their setters throw.
            if (OperatingSystem.IsWindows())
            {
                startInfo.Domain = Resolve<string? >(Domain);
                startInfo.PasswordInClearText = Resolve<string? >(Password);
                startInfo.LoadUserProfile = LoadUserProfile;
            }


            // The process is created unstarted so the output handlers can be attached before Start
            // is called.
            var process = new Process
            {
                StartInfo = startInfo
            };

            // The builders stay empty when output is not redirected, so Output and Error are then
            // empty strings.
            var outputBuilder = new StringBuilder();
            var errorBuilder = new StringBuilder();

            if (RedirectConsoleOutput)
            {
                // Each event delivers one line. A null Data marks the end of the stream and is
                // skipped, so every captured line ends with a newline.
                process.OutputDataReceived += (sender, args) =>
                {
                    if (args.Data != null)
                    {
                        outputBuilder.AppendLine(args.Data);
                    }
                };
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (args.Data != null)
                    {
                        errorBuilder.AppendLine(args.Data);
                    }
                };
            }

            // Start the process
            process.Start();

            if (RedirectConsoleOutput)
            {
                // Begin asynchronous read operations on the standard output and error streams
                // This must be called AFTER process.Start()
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            // The parameterless WaitForExit also waits for redirected streams to reach end of
            // file, so the builders are complete afterwards. The token only stops the delegate
            // from starting if cancellation has already been requested; it does not interrupt a
            // wait already in progress.
            if (WaitForExit)
            {
                // Wait for the process to exit, with scope cancellation token
                await Task.Run(() => process.WaitForExit(), CancellationToken);
            }

            // IsSuccess is true only for exit code 0; for example, exit code 1 gives IsSuccess
            // false with ExitCode 1.
            var hasExited = process.HasExited;
            var processResult = new ProcessExecutionResult()
            {
                ExitCode = hasExited ? process.ExitCode : default,
                Output = outputBuilder.ToString(),
                Error = errorBuilder.ToString(),
                IsSuccess = hasExited && process.ExitCode == 0,
                AutoDisposeEnabled = this.AutoDispose,
                Process = process,
            };

            // Both outputs are published, and the result's Process property refers to the same
            // object, so disposing it affects both outputs.
            SetOutput(context, process);
            SetOutput(context, processResult);


            // With AutoDispose the children run here, before Dispose, so downstream tasks can
            // still use the live Process. Once this block finishes, both outputs refer to a
            // disposed process.
            if (AutoDispose)
            {
                try
                {
                    await DoExecuteChildrenTasksAsync(context, false, false);
                }
                finally
                {
                    process?.Dispose();
                }

                // Returning false here will signal the engine _not_ to execute any other children tasks because we've already done that by manually calling
                // DoExecuteChildrenTasksAsync.
                return false;
            }

            // The process will _NOT_ be disposed automatically, which means that any receiving task needs to handle this...
            return true;
        }

        /// <summary>
        /// Does the tear down.
        /// </summary>
        /// <returns></returns>
        protected override Task<bool> DoTearDownAsync()
        {
            return Task.FromResult(true);
        }

        #endregion

        /// <summary>
        /// AutoDispose and WaitForExit default to true; the other flags default to false, and
        /// WindowStyle defaults to Normal, the enum's zero value.
        /// </summary>
        private bool _autoDispose = true;
        private string _workingDirectory;
        /// <summary>
        /// Defaults to the current domain name, and the user name below to the current user; both
        /// pass through Resolve before use, where plain text stays as it is.
        /// </summary>
        private string _domain = Environment.UserDomainName;
        private string _userName = Environment.UserName;
        private string _arguments ;
        private bool _waitForExit = true;
        private bool _loadUserProfile;
        private ProcessWindowStyle _windowStyle;
        private bool _createNoWindow;
        private bool _useShellExecute;
        private bool _redirectConsoleOutput;
        private string _password;
    }

    /// <summary>
    /// Represents the execution result of a process.
    /// </summary>
    public sealed class ProcessExecutionResult
    {
        /// <summary>
        /// Gets or sets the _exit_ code.
        /// </summary>
        /// <value>
        /// The exit code.
        /// </value>
        public int ExitCode { get; set; }
        /// <summary>
        /// Gets or sets the output.
        /// </summary>
        /// <value>
        /// The output.
        /// </value>
        public string Output { get; set; }
        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        /// <value>
        /// The error.
        /// </value>
        public string Error { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is success.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is success; otherwise, <c>false</c>.
        /// </value>
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [automatic dispose enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [automatic dispose enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoDisposeEnabled { get; set; }
        /// <summary>
        /// Gets or sets the process.
        /// </summary>
        /// <value>
        /// The process.
        /// </value>
        public Process Process { get; set; }

        #region Overrides of Object

        /// <summary>
        /// Returns the fully qualified type name of this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String" /> containing a fully qualified type name.
        /// </returns>
        public override string ToString()
        {
            // Process and AutoDisposeEnabled are left out. Output and Error are inserted whole, so
            // multi-line console text makes the string span several lines.
            return $"{nameof(ExitCode)}: {ExitCode}, {nameof(IsSuccess)}: {IsSuccess}, {nameof(Output)}: {Output}, {nameof(Error)}: {Error}";
        }

        #endregion
    }
}
