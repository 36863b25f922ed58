using System.Net;
using System.Text;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Tasks;
using Jalvivex.Workflows.Triggers;
using Xunit;

namespace Jalvivex.Workflows.Tests;

public class TaskTests
{
    /// <summary>Runs the tasks one after another (each the child of the one before) in a workflow started once.</summary>
    private static async Task<IWorkflowDataContext> Run(params WorkflowTaskBase[] tasks)
    {
        var workflow = new Workflow();
        await workflow.AddTriggerAsync(new OneTimeTrigger());
        await workflow.AddTaskAsync(tasks[0]);
        for (var i = 1; i < tasks.Length; i++)
            await tasks[i - 1].AddChildAsync(tasks[i]);
        return await workflow.StartAsync().WaitAsync(TimeSpan.FromSeconds(60));
    }

    private static SetVariableTask Set(string name, string value) => new() { CustomOutputVariableName = name, Value = value };

    [Fact]
    public async Task StringAndByteTasksTransformTheTextInTurn()
    {
        var result = await Run(
            Set("text", "hello world"),
            new StringReplaceTask { OldValue = "world", NewValue = "there" },
            new ConcatStringsTask { Text = "!" },
            new ConvertStringToByteTask(),
            new ConvertByteToStringTask { CustomOutputVariableName = "converted" },
            new StringSplitTask { Delimiters = [" "], CustomOutputVariableName = "parts" });

        Assert.Equal("hello there!", result["converted"]);
        Assert.Equal(["hello", "there!"], (string[])result["parts"]);
    }

    [Fact]
    public async Task FileAndDirectoryTasksWorkOnTheDisk()
    {
        var root = Directory.CreateTempSubdirectory("files-").FullName;
        var source = Path.Combine(root, "in", "a.txt");
        var copy = Path.Combine(root, "out");

        var result = await Run(
            new CreateDirectoryTask { DirectoryPath = Path.Combine(root, "in") },
            Set("data", "=System.Text.Encoding.UTF8.GetBytes(\"abc\")"),
            new WriteFileTask { FileName = source, CustomInputVariableName = "data" },
            new FileExistsTask { FilePath = source, CustomOutputVariableName = "exists" },
            new ReadFileTask { FileName = source, CustomOutputVariableName = "read" },
            new FileCopyTask { SourcePath = Path.Combine(root, "in"), TargetPath = copy, Pattern = "*.txt" },
            new GetFileListTask { DirectoryPath = copy, Pattern = "*.txt", CustomOutputVariableName = "files" },
            Set("root", root),
            new CombinePathTask { CustomInputVariableName = "root", PathPart = "in", CustomOutputVariableName = "combined" },
            new GetFileNameTask { FilePath = source, CustomOutputVariableName = "name" },
            new ReplaceFilePathTask { NewPath = copy, CustomInputVariableName = "name", CustomOutputVariableName = "moved" },
            new ReplaceFilePathTask { CustomInputVariableName = "name", CustomOutputVariableName = "bare" },
            new GetDirectoryNameTask { SourcePath = source, CustomOutputVariableName = "dir" },
            new DeleteFileTask { FilePath = source },
            new FileExistsTask { FilePath = source, CustomOutputVariableName = "existsAfterDelete" },
            new DeleteDirectoryTask { DirectoryPath = copy, Recursive = true },
            new DirectoryExistsTask { DirectoryPath = copy, CustomOutputVariableName = "copyExists" });

        Assert.Equal(true, result["exists"]);
        Assert.Equal("abc", Encoding.UTF8.GetString((byte[])result["read"]));
        Assert.Equal([Path.Combine(copy, "a.txt")], ((IEnumerable<FileInfo>)result["files"]).Select(f => f.FullName));
        Assert.Equal(Path.Combine(root, "in"), result["combined"]);
        Assert.Equal("a.txt", result["name"]);
        Assert.Equal(Path.Combine(copy, "a.txt"), ((FileInfo)result["moved"]).FullName);
        Assert.Equal(Path.GetFullPath("a.txt"), ((FileInfo)result["bare"]).FullName);
        Assert.Equal(Path.Combine(root, "in"), result["dir"]);
        Assert.Equal(false, result["existsAfterDelete"]);
        Assert.Equal(false, result["copyExists"]);
    }

    [Fact]
    public async Task CollectionAndJsonTasksBuildCountAndRoundTripAList()
    {
        var result = await Run(
            new CreateCollectionTask { TypeName = "System.String" },
            new AddItemToCollectionTask { Item = "a" },
            new AddItemToCollectionTask { Item = "=\"b\"", CustomOutputVariableName = "list" },
            new GetCollectionItemCountTask { CustomInputVariableName = "list", CustomOutputVariableName = "count" },
            new SerializeToJsonTask { CustomInputVariableName = "list", CustomOutputVariableName = "json" },
            new DeserializeFromJsonTask { CustomInputVariableName = "json", TypeName = "System.String[]", CustomOutputVariableName = "array" });

        Assert.Equal(2, result["count"]);
        Assert.Equal(["a", "b"], (string[])result["array"]);
    }

    [Fact]
    public async Task TryCatchScopeCatchesAThrownErrorAndHandsItOn()
    {
        var scope = new TryCatchScopeTask { CustomOutputVariableName = "caught" };
        await scope.AddChildAsync(new ThrowExceptionTask { Message = "boom" });
        var conclusion = new StartTask();
        await scope.AddChildAsync(conclusion);
        await conclusion.AddChildAsync(new GetExceptionTask { MessageOnly = true, CustomOutputVariableName = "message" });

        var result = await Run(scope);

        Assert.Equal(true, result["caught"]);
        Assert.Equal("boom", result["message"]);
    }

    /// <summary>Fails until its third run.</summary>
    private sealed class FlakyTask : WorkflowTaskBase
    {
        public int Calls;

        protected override Task<bool> DoAsync(IWorkflowDataContext context) =>
            ++Calls < 3 ? throw new IOException("not yet") : Task.FromResult(true);
    }

    [Fact]
    public async Task FailuresAreRetriedAndWithContinueOnErrorTheRunGoesOnFlagged()
    {
        var flaky = new FlakyTask { RetryEnabled = true, MaxRetries = 2, RetryInterval = TimeSpan.FromMilliseconds(10) };
        var failing = new ThrowExceptionTask { Message = "again", ContinueOnError = true };

        var result = await Run(flaky, Set("afterRetries", "yes"), failing, new GetTasksErrorStateTask { CustomOutputVariableName = "flagged" });

        Assert.Equal(3, flaky.Calls);
        Assert.Equal("yes", result["afterRetries"]);
        Assert.Equal(true, result["flagged"]);
    }

    [Fact]
    public async Task WithoutContinueOnErrorAFailureEndsTheRun()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new ThrowExceptionTask { Message = "stop here" }, Set("never", "x")));

        Assert.Contains("stop here", error.Message);
        var loop = await Scope(new ForEachTask { Expression = "=new[] { 1, 2 }", AsParallel = true }, new ThrowExceptionTask { Message = "in an item" });
        var parallel = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(loop, Set("never", "x")));
        Assert.Contains("in an item", parallel.Message);
    }

    /// <summary>Notes what a variable holds each time it runs.</summary>
    private sealed class RecordTask(string variable) : WorkflowTaskBase
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<object> Seen = new();

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            Seen.Enqueue(context.TryGet(variable));
            return Task.FromResult(true);
        }
    }

    private static async Task<T> Scope<T>(T scope, WorkflowTaskBase branch) where T : WorkflowTaskBase
    {
        await scope.AddChildAsync(branch);
        return scope;
    }

    [Fact]
    public async Task LogicalTasksBranchLoopIterateSplitAndMerge()
    {
        var taken = new RecordTask("flag");
        var skipped = new RecordTask("flag");
        var items = new RecordTask("item");
        var shared = new RecordTask("item");
        var merged = new RecordTask("flag");
        var left = new RecordTask("flag");
        var right = new RecordTask("flag");
        var merge = new MergeTask { TreatAsAndGate = true };
        await merge.AddChildAsync(merged);
        var split = new SplitTask();
        await split.AddChildAsync(left);
        await split.AddChildAsync(right);
        await left.AddChildAsync(merge);
        await right.AddChildAsync(merge);

        var result = await Run(
            Set("flag", "=true"),
            Set("n", "=0"),
            await Scope(new ConditionalScope { Condition = "=flag" }, taken),
            await Scope(new ConditionalScope { Condition = "=!flag" }, skipped),
            await Scope(new LoopTask { Expression = "=n < 3", DoNotCreateIsolatedVariableScope = true }, Set("n", "=n + 1")),
            await Scope(new ForEachTask { Expression = "=new[] { 1, 2, 3 }", ElementVariableName = "item" }, items),
            await Scope(new ForEachTask { Expression = "=new[] { 4, 5 }", ElementVariableName = "item", DoNotCreateIsolatedVariableScope = true }, shared),
            new WaitTask { Interval = 10 },
            new GetDateTimeTask { Format = "yyyy", CustomOutputVariableName = "year" },
            split);

        Assert.Single(taken.Seen);
        Assert.Empty(skipped.Seen);
        Assert.Equal(3, result["n"]);
        Assert.Equal([1, 2, 3], items.Seen);
        Assert.Equal([4, 5], shared.Seen);
        Assert.Equal(DateTimeOffset.Now.Year.ToString(), result["year"]);
        Assert.Single(left.Seen);
        Assert.Single(right.Seen);
        Assert.Single(merged.Seen);
    }

    [Fact]
    public async Task StatedScopesRunTheirBranchOnlyOnAChangeOrOnceTheIntervalHasPassed()
    {
        var drop = Directory.CreateTempSubdirectory("states-").FullName;
        var changed = new RecordTask("value");
        var throttled = new RecordTask("value");

        foreach (var value in new[] { "a", "a", "-", "-", "b" })
            await Run(
                Set("value", value),
                await Scope(new ChangeDetectedScope { StateValue = "=value == \"-\" ? null : value", PersistenceIdentifier = "changes", DropPath = drop }, changed),
                await Scope(new TimeThrottledScope { Interval = TimeSpan.FromHours(1), PersistenceIdentifier = "throttle", DropPath = drop }, throttled));

        Assert.Equal(["a", "-", "b"], changed.Seen);
        Assert.Equal(["a"], throttled.Seen);
    }

    [Fact]
    public async Task SingletonLetsItsBranchRunOnceAndAsyncTaskCanWaitForItsBranch()
    {
        var once = new RecordTask("item");
        var background = new RecordTask("item");

        await Run(
            await Scope(new ForEachTask { Expression = "=new[] { 1, 2, 3 }", ElementVariableName = "item" }, await Scope(new SingletonTask(), once)),
            await Scope(new AsyncTask { WaitForBranchCompletion = true }, background));

        Assert.Equal([1], once.Seen);
        Assert.Single(background.Seen);
    }

    /// <summary>Hands an object into the run under a name.</summary>
    private sealed class PutTask(string name, object value) : WorkflowTaskBase
    {
        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            SetOutput(context, name, value);
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task RuntimeTasksRunAnotherWorkflowAScriptAProcessAndDisposeWhatTheyAreGiven()
    {
        var inner = new Workflow();
        await inner.AddTriggerAsync(new OneTimeTrigger());
        await inner.AddTaskAsync(Set("reply", "=greeting + \" back\""));
        var stream = new MemoryStream();
        using var self = System.Diagnostics.Process.GetCurrentProcess();

        var result = await Run(
            Set("greeting", "hi"),
            new PutTask("inner", inner),
            new ExecuteWorkflowTask { CustomInputVariableName = "inner", DataHandoverEnabled = true, WaitForCompletion = true, MergeOutputEnabled = true },
            new ExecuteScriptTask { Script = "return DataContext.greeting + Path.GetFileName(new[] { \"b\", \"a/!\" }.Where(x => x.Contains('/')).First());", CustomOutputVariableName = "script" },
            new ResolveTypeTask { TypeName = "System.Text.StringBuilder", CustomOutputVariableName = "type" },
            new ShellExecuteTask { FileName = "sh", Arguments = "-c \"echo out; exit 3\"", RedirectConsoleOutput = true, CustomOutputVariableName = "shell" },
            new ShellExecuteTask { FileName = "sleep", Arguments = "1", WaitForExit = false, CustomOutputVariableName = "started" },
            new GetProcessesTask { ProcessName = self.ProcessName, CustomOutputVariableName = "processes" },
            new SelectProcessTask { ProcessName = self.Id.ToString(), AutoDispose = false, CustomOutputVariableName = "selected" },
            new DebugOutputTask { Message = "=greeting" },
            new PutTask("stream", stream),
            new DisposeObjectTask { CustomInputVariableName = "stream" },
            new CollectGarbageTask(),
            new GetApplicationDirectoryTask { CustomOutputVariableName = "appDir" });

        Assert.Equal("hi back", result["reply"]);
        Assert.Equal("hi!", result["script"]);
        Assert.Equal(typeof(StringBuilder), result["type"]);
        var shell = (ProcessExecutionResult)result["shell"];
        Assert.Equal((3, "out\n", false), (shell.ExitCode, shell.Output, shell.IsSuccess));
        Assert.False(((ProcessExecutionResult)result["started"]).IsSuccess);
        Assert.Contains(((IEnumerable<System.Diagnostics.Process>)result["processes"]), p => p.Id == self.Id);
        Assert.Equal(self.Id, ((System.Diagnostics.Process)result["selected"]).Id);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new SelectProcessTask { ProcessName = int.MaxValue.ToString() }, Set("never", "x")));
        Assert.IsType<ArgumentException>(missing.InnerException);
        Assert.False(stream.CanRead);
        Assert.Equal(AppContext.BaseDirectory, result["appDir"]);
    }

    internal static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A local token provider and file server: the file needs the bearer token it hands out, or Basic user:pw.</summary>
    private static HttpListener Serve(string root)
    {
        var server = new HttpListener();
        server.Prefixes.Add(root);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var authorization = context.Request.Headers["Authorization"];
                var reply = context.Request.Url!.AbsolutePath switch
                {
                    "/tenant/.well-known/openid-configuration" => $"{{\"token_endpoint\":\"{root}token\"}}",
                    "/token" when body.Contains("client_secret=secret") && body.Contains("scope=read") => "{\"access_token\":\"T1\"}",
                    "/file" when authorization is "Bearer T1" or "Basic dXNlcjpwdw==" => "content",
                    _ => null
                };
                context.Response.StatusCode = reply == null ? 401 : 200;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply ?? ""));
                context.Response.Close();
            }
        });
        return server;
    }

    [Fact]
    public async Task HttpTasksFetchATokenAndDownloadWithItOrWithBasicCredentials()
    {
        var root = $"http://localhost:{FreePort()}/";
        using var server = Serve(root);

        var result = await Run(
            new DownloadFileTask { Url = root + "file", UserName = "user", Password = "pw", CustomOutputVariableName = "basic" },
            new DownloadFileTask { Url = root + "file", ContinueOnError = true, CustomOutputVariableName = "refused" },
            new CreateAuthenticationHeadersTask { Authority = root + "tenant", ClientId = "id", ClientSecret = "secret", Scopes = "read" },
            new DownloadFileTask { Url = root + "file", CustomOutputVariableName = "bearer" },
            new GetTasksErrorStateTask { CustomOutputVariableName = "flagged" });

        Assert.Equal("content", Encoding.UTF8.GetString((byte[])result["bearer"]));
        Assert.Equal("content", Encoding.UTF8.GetString((byte[])result["basic"]));
        Assert.IsType<HttpRequestException>(result["refused"]);
        Assert.Equal(true, result["flagged"]);
    }

    [Fact]
    public async Task HttpListenerTriggerRunsTheWorkflowForEachRequestAndItWritesTheAnswer()
    {
        var root = $"http://localhost:{FreePort()}/";
        var workflow = new Workflow();
        await workflow.AddTriggerAsync(new HttpListenerTrigger { Prefixes = root });
        await workflow.AddTaskAsync(new WriteStringToResponseTask { Content = "=\"héllo \" + DateTime.Now.Year" });
        var running = workflow.StartAsync();
        using var client = new HttpClient();

        string answer = null;
        for (var attempt = 0; answer == null && attempt < 100; attempt++)
            try { answer = await client.GetStringAsync(root + "any"); }
            catch (HttpRequestException) { await Task.Delay(100); }
        var second = await client.GetStringAsync(root + "again");
        await workflow.StopAsync();
        await running.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal("héllo " + DateTime.Now.Year, answer);
        Assert.Equal(answer, second);
    }

    /// <summary>Starts a workflow on the trigger, pokes it until the recorder has seen enough runs, then stops it.</summary>
    private static async Task<RecordTask> RunUntilFired(WorkflowTaskTriggerBase trigger, int times, Action poke = null)
    {
        var workflow = new Workflow();
        await workflow.AddTriggerAsync(trigger);
        return await RunUntilFired(workflow, "fired", times, poke);
    }

    private static async Task<RecordTask> RunUntilFired(IWorkflow workflow, string variable, int times, Action poke = null)
    {
        var record = new RecordTask(variable);
        await workflow.AddTaskAsync(record);
        var running = workflow.StartAsync();
        for (var i = 0; record.Seen.Count < times && i < 150; i++)
        {
            poke?.Invoke();
            await Task.Delay(100);
        }

        await workflow.StopAsync();
        await running.WaitAsync(TimeSpan.FromSeconds(30));
        return record;
    }

    [Fact]
    public async Task TimedTriggerFiresEachIntervalWithItsTimestampUntilStopped()
    {
        var record = await RunUntilFired(new TimedTrigger { Interval = 50, CustomOutputVariableName = "fired" }, 3);
        var firedBeforeStop = record.Seen.Count;
        await Task.Delay(300);

        Assert.True(firedBeforeStop >= 3);
        Assert.Equal(firedBeforeStop, record.Seen.Count);
        Assert.All(record.Seen, seen => Assert.IsType<DateTimeOffset>(seen));
    }

    [Fact]
    public async Task CronTriggerFiresOnItsSchedule()
    {
        var other = RunUntilFired(new CronTrigger { CronExpression = "* * * * * ? *", CustomOutputVariableName = "fired" }, 2);
        var record = await RunUntilFired(new CronTrigger { CronExpression = "* * * * * ? *", CustomOutputVariableName = "fired" }, 2);

        Assert.True(record.Seen.Count >= 2);
        Assert.True((await other).Seen.Count >= 2);
        Assert.All(record.Seen, seen => Assert.IsType<DateTimeOffset>(seen));
    }

    [Fact]
    public async Task FluentFileTriggerStartsARunForACsvFileCreatedInTheWatchedFolder()
    {
        var folder = Directory.CreateTempSubdirectory("watched-").FullName;
        var workflow = Jalvivex.Workflows.Fluent.FluentWorkflow.Create("Watch").TriggerOnFileChange(folder, "*.csv").Build();
        var written = 0;

        var record = await RunUntilFired(workflow, "FilePath", 1, () =>
        {
            File.WriteAllText(Path.Combine(folder, $"{written}.txt"), "x");
            File.WriteAllText(Path.Combine(folder, $"{written++}.csv"), "x");
        });

        Assert.NotEmpty(record.Seen);
        Assert.All(record.Seen, seen => Assert.EndsWith(".csv", (string)seen));
    }

    [Fact]
    public async Task SendMailTaskDeliversTheMessageWithItsAttachmentOverSmtp()
    {
        var inbox = Directory.CreateTempSubdirectory("inbox-").FullName;
        var port = FreePort();
        using var stop = new CancellationTokenSource();
        var receiving = SmtpReceiver.FolderMessageStore.RunAsync(port, inbox, stop.Token);

        await Run(
            Set("name", "Ada"),
            new CreateMailAttachmentTask { FileName = "note.txt", Content = "attached text", ContentType = "text/plain" },
            new SendMailTask
            {
                Host = "localhost", Port = port.ToString(), EnableSsl = false, Sender = "robot@example.org",
                Recipient = "ada@example.org; bob@example.org", Subject = "=\"Hello \" + name", Body = "Report attached."
            });
        stop.Cancel();

        var message = File.ReadAllText(Assert.Single(Directory.GetFiles(inbox, "*.eml")));
        Assert.Contains("ada@example.org", message);
        Assert.Contains("bob@example.org", message);
        Assert.Contains("Subject: Hello Ada", message);
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Report attached.")), message);
        Assert.Contains("name=note.txt", message);
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("attached text")), message);
    }

    [Fact]
    public async Task ChatGptPromptTaskAnswersFromTheEndpointAndCarriesTheConversationOver()
    {
        var endpoint = $"http://localhost:{FreePort()}/v1/chat/completions/";
        using var service = ChatCompletions.ChatCompletionsEndpoint.Start(endpoint);
        var store = Guid.NewGuid().ToString();

        var result = await Run(
            Set("question", "How far is the moon?"),
            new ChatGptPromptTask { Endpoint = endpoint, ApiKey = "key", Prompt = "=question", UseContextCarryOver = true, EngramStoreId = store, CustomOutputVariableName = "answer" },
            new ChatGptPromptTask { Endpoint = endpoint, Prompt = "no key", ContinueOnError = true, CustomOutputVariableName = "refused" });

        Assert.Equal("Echo: How far is the moon?", result["answer"]);
        Assert.Contains("No API key provided.", ((Exception)result["refused"]).Message);
        var history = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, ".engram", store));
        Assert.Contains("Echo: How far is the moon?", history);
    }
}
