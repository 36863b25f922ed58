/*
 * Shows how to use the fluent workflow builder through a set of example methods. Each example
 * chains calls on the builder returned by FluentWorkflow.Create, passing in the shared logger
 * factory, and then starts the result. Step values and conditions are written as expression
 * strings that name workflow variables, so a later step refers to an earlier step's output by that
 * variable name. Most examples end with Build; StatePersistence ends with Commit, whose result is
 * also paused and resumed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Tasks;
using Jalvivex.Workflows.Tasks;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Fluent.Examples
{
    /// <summary>
    /// Collection of reference samples demonstrating case-by-case usage of the Fluent API.
    /// </summary>
    public class FluentApiExamples
    {
        /// <summary>
        /// Passed to every FluentWorkflow.Create call, so all examples log through the same
        /// factory.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;

        public FluentApiExamples(ILoggerFactory loggerFactory = null)
        {
            // A null argument falls back to a console logger at Debug level, so leaving out the
            // parameter still gives visible log output.
            _loggerFactory = loggerFactory ?? LoggerFactory.Create(builder =>
            {
                builder.AddConsole().SetMinimumLevel(LogLevel.Debug);
            });
        }

        #region Basic Examples

        /// <summary>Reference level: Beginner. Simple Hello-World.</summary>
        public async Task HelloWorld()
        {
            // Smallest complete chain: name and logger, one trigger, one step, then Build to get
            // something StartAsync can run.
            var workflow = FluentWorkflow.Create("Hello World", _loggerFactory)
                .TriggerOnce()
                .Print("Hello, Jalvivex Workflows!", ConsoleColor.Cyan)
                .Build();

            await workflow.StartAsync();
        }

        /// <summary>Reference level: Beginner. Sequential pipeline with data.</summary>
        public async Task SequentialPipeline()
        {
            // Set reads rawData as bytes, decodes it as UTF-8 and encodes the upper-cased text
            // again, as WriteFile writes bytes. WriteFile takes the variable name "transformed",
            // not a literal text.
            var workflow = FluentWorkflow.Create("Sequential Pipeline", _loggerFactory)
                .TriggerOnce()
                .ReadFile("input.csv", name: "Read Input").WithOutput("rawData")
                .Then
                .Set("transformed", "System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(rawData).ToUpper())")
                    .Named("Transform")
                .Then
                .WriteFile("output.csv", "transformed", name: "Write Output")
                .Then
                .Print("Pipeline complete ✓", ConsoleColor.Green)
                .Build();

            await workflow.StartAsync();
        }

        #endregion

        #region Control-Flow Examples

        /// <summary>Reference level: Intermediate. If/Else branching.</summary>
        public async Task IfElseBranching()
        {
            // The condition string "hour < 12" reads the variable that the Set step writes. The
            // first lambda is the true branch and the second the else branch. At 9 it prints the
            // morning text; at 15 it prints the other text.
            var workflow = FluentWorkflow.Create("If/Else Demo", _loggerFactory)
                .TriggerOnce()
                .Set("hour", "DateTime.Now.Hour")
                .If("hour < 12", t => t.Print("Good morning!", ConsoleColor.Yellow),
                     e => e.Print("Good afternoon/evening!", ConsoleColor.Cyan), name: "Time of Day?")
                .Then
                .Print("Workflow finished.")
                .Build();

            await workflow.StartAsync();
        }

        /// <summary>Reference level: Intermediate. Multi-way SWITCH branch.</summary>
        public async Task SwitchBranching()
        {
            // Score is fixed at 42, which fails all three Case conditions (90, 70 and 50), so the
            // Default branch is the one expected to print. The cases overlap: 95 satisfies all
            // three, so which case runs then depends on Switch's matching rule.
            var workflow = FluentWorkflow.Create("Switch Demo", _loggerFactory)
                .TriggerOnce()
                .Set("score", "42")
                .Switch(sw => sw
                    .Case("score >= 90", b => b.Print("Grade: A", ConsoleColor.Green))
                    .Case("score >= 70", b => b.Print("Grade: B", ConsoleColor.Yellow))
                    .Case("score >= 50", b => b.Print("Grade: C", ConsoleColor.DarkYellow))
                    .Default(b => b.Print("Grade: F", ConsoleColor.Red)),
                name: "Grade Evaluation")
                .Then
                .Print("Grading complete.")
                .Build();

            await workflow.StartAsync();
        }

        /// <summary>Reference level: Intermediate. LOOP until condition is met.</summary>
        public async Task LoopExample()
        {
            // The initial Set and the body's Set both write to global scope, and the body's Set
            // also reads from it. This is how the loop condition sees the incremented counter. If
            // the condition is tested before each pass, the body runs with counter 0 through 4,
            // prints "Iteration 1" through "Iteration 5", and stops once counter is 5.
            var workflow = FluentWorkflow.Create("Loop Demo", _loggerFactory)
                .TriggerOnce()
                .Set("counter", "0")
                .UseGlobalScopeForOutput()
                .Loop("counter < 5", body => body
                    .Set("counter", "counter + 1")
                    .UseGlobalScopeForInput()
                    .UseGlobalScopeForOutput()
                    .Then
                    .PrintExpression("$\"Iteration {counter}\"", ConsoleColor.Magenta),
                name: "Count to 5")
                .Then
                .Print("Loop finished.", ConsoleColor.Green)
                .Build();

            await workflow.StartAsync();
        }

        /// <summary>Reference level: Advanced. Parallel split and merge.</summary>
        public async Task ParallelWithMerge()
        {
            // The named StartTask is the point the three branches fan out from.
            var builder = FluentWorkflow.Create("Parallel Demo", _loggerFactory)
                .TriggerOnce()
                .Do<StartTask>(x => { x.Name = "Fan-Out"; });

            // Split work to 3 parallel branches
            var branches = new IWorkflowTaskBase[] {
                new ReadFileTask { FileName = "file1.txt", Name = "Read 1" },
                new ReadFileTask { FileName = "file2.txt", Name = "Read 2" },
                new ReadFileTask { FileName = "file3.txt", Name = "Read 3" }
            };

            // Synchronize comes before Print, so the completion message is attached after the join
            // point and not to any single branch.
            await builder.Parallel(branches)
                .Synchronize("Wait for all reads")
                .Then
                .Print("All files loaded.", ConsoleColor.Green)
                .Build()
                .StartAsync();
        }

        #endregion

        #region Advanced Features

        /// <summary>Reference level: Advanced. Error handling & Retry policies.</summary>
        public async Task ErrorHandling()
        {
            // Retry follows ReadFile and uses a 2-second delay with up to 5 retries. IgnoreErrors
            // is attached only to the log write, not to the critical read.
            var workflow = FluentWorkflow.Create("Resilient Workflow", _loggerFactory)
                .TriggerOnce()
                .ReadFile("important.txt", outputVariable: "data", name: "Critical Read")
                .Retry(TimeSpan.FromSeconds(2), maxRetries: 5)
                .Then
                .WriteFile("log.txt", name: "Optional Log").IgnoreErrors()
                .Then
                .Print("Done (with possible warnings).", ConsoleColor.Yellow)
                .Build();

            await workflow.StartAsync();
        }

        /// <summary>Reference level: Advanced. Scope types (Throttle, OnChange).</summary>
        public async Task ScopeExamples()
        {
            // The periodic trigger fires every 10 seconds, which gives about six runs a minute.
            // The one-minute Throttle is there to cut the print down to once per minute. OnChange
            // evaluates the expression on each run, reading config.json, and runs its branch when
            // the text changes.
            var workflow = FluentWorkflow.Create("Scope Demo", _loggerFactory)
                .TriggerPeriodic(TimeSpan.FromSeconds(10)) // Periodic trigger to poll scopes
                
                .Throttle(TimeSpan.FromMinutes(1), t => t
                    .Print("Throttled action (max 1x/min)", ConsoleColor.DarkCyan))
                    
                .Then
                .OnChange("System.IO.File.ReadAllText(\"config.json\")", t => t
                    .Print("Config changed – reloading!", ConsoleColor.Yellow))
                    
                .Build();

            await workflow.StartAsync();
        }

        /// <summary>Reference level: Advanced. Build-time conditional registration with .When() and .DoIf().</summary>
        public async Task BuildTimeConditionals()
        {
            // True whenever DEBUG exists, whatever its value. It is read once here, so changing
            // the variable after Build does not change this workflow.
            var debug = Environment.GetEnvironmentVariable("DEBUG") != null;  // build-time knowledge

            // DoIf and When take the flag at build time; when it is false, their steps are never
            // added. Both plain Print calls are added in every case.
            var workflow = FluentWorkflow.Create("Conditional Build Demo", _loggerFactory)
                .TriggerOnce()
                .Print("Always runs")
                .DoIf<DebugOutputTask>(debug, t => { t.Message = "Debug mode active"; t.Color = ConsoleColor.Red; })
                .When(debug, b => b
                    .Print("Extra debug step 1", ConsoleColor.DarkGray)
                    .Then
                    .Print("Extra debug step 2", ConsoleColor.DarkGray))
                .Print("Continuing normally…")
                .Build();

            await workflow.StartAsync();
        }

        /// <summary>Reference level: Extensions. Extension methods.</summary>
        public async Task ExtensionMethodShowcase()
        {
            // ForEach creates one ReadFileTask per entry, so three read steps follow the repeated
            // outputs.
            var files = new[] { "a.txt", "b.txt", "c.txt" };

            // Chain appends ready-made task instances. Repeat configures three DebugOutputTasks
            // through the (task, index) callback. Group bundles the cleanup steps under one name.
            var workflow = FluentWorkflow.Create("Extensions Demo", _loggerFactory)
                .TriggerOnce()
                .Chain(
                    new SetVariableTask { CustomOutputVariableName = "x", Value = ExpressionMarker.Expression("1") },
                    new SetVariableTask { CustomOutputVariableName = "y", Value = ExpressionMarker.Expression("2") })
                .Repeat<DebugOutputTask>(3, (t, i) => { t.Message = $"Iteration {i}"; t.Color = ConsoleColor.Magenta; })
                .ForEach<ReadFileTask, string>(
                    files,
                    (t, file) => { t.FileName = file; t.Name = $"Read {file}"; })
                .Group("Cleanup", g => g
                    .Print("Cleaning temp files…")
                    .Then
                    .Do<CollectGarbageTask>())
                .Build();

            await workflow.StartAsync();
        }

        /// <summary>Reference level: Advanced. Multi-trigger workflow.</summary>
        public async Task TriggerShowcase()
        {
            // One workflow has three triggers: a schedule, a watcher on the folder for *.csv
            // files, and a single immediate run. Tags are metadata only.
            var workflow = FluentWorkflow.Create("Multi-Trigger Demo", _loggerFactory)
                .WithTags("monitoring", "production")
                .TriggerOnSchedule("0 0 2 * * ?", "Nightly Run")
                .TriggerOnFileChange(@"C:\Data\Inbox", "*.csv", "CSV Watcher")
                .TriggerOnce()
                .Print("Triggered!", ConsoleColor.Green)
                .Build();

            await workflow.StartAsync();
        }

        #endregion

        #region State & Persistence

        /// <summary>Reference level: Advanced. State capture & Pause/Resume.</summary>
        public async Task StatePersistence()
        {
            // Commit is used here instead of Build because the returned object is needed
            // afterwards for PauseAsync and ResumeAsync.
            var builder = FluentWorkflow.Create("Stateful Workflow", _loggerFactory)
                .TriggerOnce()
                .SetValue("state", "Step 1 done")
                .Then.Wait(TimeSpan.FromSeconds(3))
                .Then.SetValue("state", "Step 2 done")
                .Commit();

            await builder.StartAsync();

            // Simulate pause & resume
            string snapshot = await builder.PauseAsync();
            // Only the snapshot's length is printed, not its contents.
            Console.WriteLine($"Paused – state is {snapshot.Length} chars");

            // The snapshot string returned by PauseAsync is what ResumeAsync takes back, so it
            // must be kept between the two calls.
            await builder.ResumeAsync(snapshot);
            Console.WriteLine("Resumed and completed.");
        }

        #endregion

        #region Full Example – ETL Pipeline

        /// <summary>Reference level: Advanced. Full ETL pipeline out of the box.</summary>
        public async Task FullEtlPipeline()
        {
            // The Extract group writes rawData, which both Transform branches read. Load writes
            // the "upper" variable produced by the Normalize branch. That is why Synchronize ends
            // the Transform group, before Load starts.
            await FluentWorkflow.Create("Customer ETL", _loggerFactory)
                .WithName("Customer Data ETL")
                .WithTags("ETL", "Customers", "Production")
                .TriggerOnSchedule("0 0 3 * * ?", "Nightly ETL")
                .Group("Extract", g => g
                    .ReadFile("customers.csv", outputVariable: "rawData", name: "Read CSV")
                        .Retry(TimeSpan.FromSeconds(5), 3))
                .Group("Transform", g => g
                    .Async("Parallel Transform")
                    .Parallel(
                        new SetVariableTask { CustomOutputVariableName = "upper", Value = ExpressionMarker.Expression("System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(rawData).ToUpper())"), Name = "Normalize" },
                        new SetVariableTask { CustomOutputVariableName = "trimmed", Value = ExpressionMarker.Expression("System.Text.Encoding.UTF8.GetString(rawData).Trim()"), Name = "Trim" }
                    )
                    .Synchronize("Await transforms"))
                .Group("Load", g => g
                    .WriteFile("customers_out.csv", inputVariable: "upper", name: "Write Result")
                    .Then
                    .Print("ETL complete ✓", ConsoleColor.Green))
                .Build().StartAsync();
        }

        #endregion
    }
}
