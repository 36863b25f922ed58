using System.ComponentModel;
using System.Text;
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.Hosting.Publisher;
using Microsoft.Data.SqlClient;
using SqlServer;
using Xunit;

namespace Jalvivex.Workflows.Tests;

/// <summary>The publisher against the SQL Server stand-in, on the schema that ships beside the repository.</summary>
public class HostingTests : IDisposable
{
    private readonly TdsServer _server = TdsServer.Start(TaskTests.FreePort(),
        Path.Combine(Directory.CreateTempSubdirectory("hosting-").FullName, "hosting.db"),
        Path.Combine(AppContext.BaseDirectory, "HostingDatabase.sql"));

    public void Dispose() => _server.Dispose();

    private sealed class Leaf(string name, string id) : IVirtualFileSystemLeaf
    {
        public string Name { get; } = name;
        public string ResourceIdentifier { get; } = id;
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
    }

    private HostingDatabaseFileSystem Publisher(int? port = null, params (string Key, string Value)[] options)
    {
        var publisher = new HostingDatabaseFileSystem();
        foreach (var (key, value) in new[] { ("server", $"localhost,{port ?? _server.Port}"), ("database", "hosting"),
                     ("authentication", "SQL Server Login"), ("userName", "publisher"), ("password", "secret") }.Concat(options))
            publisher.Options.Single(o => o.Key == key).Value = value;
        return publisher;
    }

    private static byte[] Compiled(Guid id) => Encoding.UTF8.GetBytes($"{{\"Id\":\"{id}\",\"Tasks\":[]}}");

    [Fact]
    public void PublishesListsAndReadsBackAWorkflow()
    {
        var publisher = Publisher(options: ("tags", "windows, GPU"));
        var id = Guid.NewGuid();
        var leaf = new Leaf("Nightly.awfc", id.ToString());
        leaf.Metadata["workflow.tags"] = "gpu;linux";

        publisher.Save(leaf, Compiled(id));

        var item = Assert.IsAssignableFrom<IVirtualFileSystemLeaf>(Assert.Single(publisher.GetItems("", pattern: "*.awfc")));
        Assert.Equal(("Nightly.awfc", id.ToString(), "New"), (item.Name, item.ResourceIdentifier, item.Metadata["workflow.status"]));
        Assert.Equal(Compiled(id), publisher.Read(item));
        var hosted = Assert.Single(((IWorkflowHostController)publisher).GetWorkflows());
        Assert.Equal(("gpu;linux;windows", id, false), (hosted.Tags, hosted.ContentWorkflowId, hosted.IsActive));
        Assert.Contains("Workflows: 1", publisher.Test());
        Assert.Contains("Connected to 'hosting'", publisher.Test());
    }

    [Fact]
    public void StartsPausesUpdatesAndDeletesAHostedWorkflow()
    {
        var publisher = Publisher(options: ("activate", "False"));
        IWorkflowHostController controller = publisher;
        var id = Guid.NewGuid();
        publisher.Save(new Leaf("Report.awfc", id.ToString()), Compiled(id));
        HostedWorkflowInfo Hosted() => Assert.Single(controller.GetWorkflows());
        Assert.Equal("Paused", Hosted().Status);

        controller.Execute(HostedWorkflowAction.Start, Hosted());
        Assert.Equal("New", Hosted().Status);
        controller.Execute(HostedWorkflowAction.Pause, Hosted());
        Assert.Equal("Paused", Hosted().Status);

        controller.UpdateExecutionOptions(id, new HostedWorkflowExecutionOptions { ScheduleBehavior = "cron", CronExpression = " 0 */5 * * * * ", MaxRetries = 2, Tags = "b,a" });
        Assert.Equal(("Cron (0 */5 * * * *)", 2, "b;a", "Paused"), (Hosted().Schedule, Hosted().MaxRetries, Hosted().Tags, Hosted().Status));

        var content = Encoding.UTF8.GetBytes(new string('x', 9000));
        controller.Update(id, content, "Renamed", null, queueForExecution: false);
        Assert.Equal(("Renamed", "Paused", "b;a", id), (Hosted().Name, Hosted().Status, Hosted().Tags, Hosted().ContentWorkflowId));
        Assert.Equal(content, controller.GetContent(id));

        controller.Execute(HostedWorkflowAction.Delete, Hosted());
        Assert.Empty(controller.GetWorkflows());
    }

    [Fact]
    public void RefusesCollidingOverwritingAndForbiddenChanges()
    {
        var publisher = Publisher(options: ("overwrite", "False"));
        IWorkflowHostController controller = publisher;
        var (id, contentId) = (Guid.NewGuid(), Guid.NewGuid());
        publisher.Save(new Leaf("First.awfc", id.ToString()), Compiled(contentId));

        var other = Assert.Throws<InvalidOperationException>(() => publisher.Save(new Leaf("Copy.awfc", Guid.NewGuid().ToString()), Compiled(contentId)));
        Assert.Contains("is already hosted as 'First'", other.Message);
        var again = Assert.Throws<InvalidOperationException>(() => publisher.Save(new Leaf("First.awfc", id.ToString()), Encoding.UTF8.GetBytes("{}")));
        Assert.Contains("already exists", again.Message);
        Assert.Equal(Compiled(contentId), controller.GetContent(id));

        Assert.Throws<InvalidOperationException>(() => controller.Execute(HostedWorkflowAction.Start, Assert.Single(controller.GetWorkflows())));
        Assert.Contains("not hosted yet", Assert.Throws<InvalidOperationException>(() => controller.Update(Guid.NewGuid(), [1], "Missing", null, true)).Message);
        Assert.Throws<ArgumentException>(() => controller.UpdateExecutionOptions(id, new HostedWorkflowExecutionOptions { ScheduleBehavior = "Cron" }));

        // The scheduler marks a running workflow Active; a replace must then be refused.
        Sql(publisher, "UPDATE [Workflows] SET [Status] = @Value WHERE [Id] = @Id", ("@Id", id), ("@Value", 18));
        var replace = Publisher().Save;
        Assert.Contains("state 'Active'", Assert.Throws<InvalidOperationException>(() => replace(new Leaf("First.awfc", id.ToString()), Compiled(contentId))).Message);
    }

    [Fact]
    public void CountsOnlySchedulersSeenInTheLastThirtySeconds()
    {
        var publisher = Publisher();
        const string insert = "INSERT INTO [Nodes] ([Id], [Name], [ComponentType], [SchedulerRole], [HostName], [PerformanceScore], [Tags], [LastHealthCheck]) VALUES (@Id, @Name, 3, 1, 'host', NULL, 'gpu', @Value)";
        Sql(publisher, insert, ("@Id", Guid.NewGuid()), ("@Name", "fresh"), ("@Value", DateTimeOffset.Now.AddSeconds(-5)));
        Sql(publisher, insert, ("@Id", Guid.NewGuid()), ("@Name", "stale"), ("@Value", DateTimeOffset.Now.AddSeconds(-31)));

        Assert.Contains("Active schedulers: 1", publisher.Test());
        var nodes = publisher.GetNodes();
        Assert.Equal([("fresh", true, "Scheduler", 0), ("stale", false, "Scheduler", 0)], nodes.Select(n => (n.Name, n.IsOnline, n.Type, n.PerformanceScore)));
    }

    [Fact]
    public void ReportsAnUnreachableServerAndListsNothingUnconfigured()
    {
        Assert.Throws<SqlException>(() => Publisher(TaskTests.FreePort()).Test());
        Assert.Empty(new HostingDatabaseFileSystem().GetItems(""));
    }

    /// <summary>Writes what the scheduler service would write into the hosting database.</summary>
    private static void Sql(HostingDatabaseFileSystem publisher, string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new SqlConnection(publisher.BuildConnectionString());
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }
}
