using System.Net;
using System.Security.Cryptography;
using System.Text;
using Jalvivex.Workflows.UI.Core.Ai;
using Jalvivex.Workflows.UI.Core.Services;
using Jalvivex.Workflows.UI.Host.Updates;
using Xunit;

namespace Jalvivex.Workflows.Tests;

/// <summary>Rules of the editor (011) and the desktop host (012) that need no WPF.</summary>
public class EditorTests
{
    static EditorTests()
    {
        // The editor keeps its files under the user's local application data; here that is a temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("editor-data-").FullName);
    }

    [Fact]
    public async Task AssistantReplyThroughChatEndpointBecomesPlan()
    {
        var root = $"http://localhost:{TaskTests.FreePort()}/v1/";
        using var listener = ChatCompletions.ChatCompletionsEndpoint.Start(root);
        var client = new OpenAiChatClient(new HttpClient(), root, "gpt-4o", "key");

        var reply = await client.CompleteAsync(
            [new AiChatMessage(AiChatRole.System, "Answer with a plan."), new AiChatMessage(AiChatRole.User, "{\"summary\":\"s\",\"tasks\":[{\"id\":\"t1\",\"type\":\"DebugOutput\"}]}")],
            CancellationToken.None);

        Assert.True(AiWorkflowPlan.TryParse(reply, out var plan, out _));
        Assert.Equal("t1", Assert.Single(plan.Tasks).Id);
        Assert.Empty(plan.Connections);
    }

    [Fact]
    public void PlanParsingUnwrapsOneLevelAndRejectsRepliesWithoutPlan()
    {
        Assert.True(AiWorkflowPlan.TryParse("Here: {\"result\": {\"removeTasks\": [\"a\"]}} done", out var plan, out _));
        Assert.Equal(["a"], plan.RemoveTasks);

        Assert.False(AiWorkflowPlan.TryParse("  ", out _, out var error));
        Assert.Contains("empty", error);
        Assert.False(AiWorkflowPlan.TryParse("} no object {", out _, out error));
        Assert.Contains("does not contain", error);
        Assert.False(AiWorkflowPlan.TryParse("{\"tasks\": [}", out _, out error));
        Assert.Contains("not valid JSON", error);
    }

    [Fact]
    public async Task UpdateIsOfferedDownloadedVerifiedAndMarkedPending()
    {
        var root = $"http://localhost:{TaskTests.FreePort()}/";
        var archive = Encoding.UTF8.GetBytes("zip content");
        var manifest = $"{{\"version\":\"999.0\",\"url\":\"{root}app.zip\",\"sha256\":\"{Convert.ToHexString(SHA256.HashData(archive))}\"}}";
        using var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath.EndsWith(".zip") ? archive : Encoding.UTF8.GetBytes(manifest);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var service = new UpdateService(root + "manifest.json");

        var offered = await service.CheckAsync();
        Assert.NotNull(offered);
        var pending = await service.DownloadAsync(offered);

        Assert.Equal("999.0", PendingUpdateStore.Load()!.Version);
        Assert.Equal(archive, File.ReadAllBytes(pending.ZipPath));
        offered.Sha256 = "00";
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(offered));
        Assert.Null(await new UpdateService(null).CheckAsync());
    }

    [Fact]
    public void PendingUpdateIsDroppedWhenItsArchiveIsGoneOrTheUpdaterIsMissing()
    {
        var zip = Path.Combine(Directory.CreateTempSubdirectory("pending-").FullName, "1.0.zip");
        PendingUpdateStore.Save(new PendingUpdate { Version = "1.0", ZipPath = zip });
        Assert.False(SelfUpdater.ApplyPendingUpdateIfAny());
        Assert.Null(PendingUpdateStore.Load());

        File.WriteAllText(zip, "archive");
        PendingUpdateStore.Save(new PendingUpdate { Version = "1.0", ZipPath = zip });
        // No Updater folder beside the tests: the hand-off fails and the marker is cleared.
        Assert.False(SelfUpdater.ApplyPendingUpdateIfAny());
        Assert.Null(PendingUpdateStore.Load());
    }

    [Fact]
    public void OnlyAParsableHigherVersionIsNewer()
    {
        Assert.True(UpdateService.IsNewer("1.10.0", "1.9.5"));
        Assert.False(UpdateService.IsNewer("1.2.0", "1.2.0"));
        Assert.False(UpdateService.IsNewer("1.2.0-beta", "1.0.0"));
        Assert.True(UpdateService.IsNewer("1.0.0", "unknown"));
    }

    [Fact]
    public void RecentFilesKeepTenNewestFirstWithoutDuplicates()
    {
        var service = new RecentFilesService();
        for (var i = 0; i < 12; i++)
            service.AddAndSave($"/work/flow{i}.awf");

        var files = service.AddAndSave("/WORK/FLOW5.awf");

        Assert.Equal(10, files.Count);
        Assert.Equal("/WORK/FLOW5.awf", files[0]);
        Assert.Equal("/work/flow11.awf", files[1]);
        Assert.DoesNotContain("/work/flow5.awf", files);
        Assert.Equal(files, service.Load());
    }
}
