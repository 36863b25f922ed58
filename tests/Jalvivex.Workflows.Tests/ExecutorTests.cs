using System.Diagnostics;
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.Fluent;
using Xunit;

namespace Jalvivex.Workflows.Tests;

public class ExecutorTests
{
    /// <summary>A copy of the built executor in its own folder, so its workflows/ folder is this test's.</summary>
    private static string CopyExecutor()
    {
        var dir = Directory.CreateTempSubdirectory("executor-").FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            if (file.EndsWith(".dll") || Path.GetFileName(file).StartsWith("Jalvivex.Workflows.Cli."))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        return dir;
    }

    private static string RunExecutor(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(dir, "Jalvivex.Workflows.Cli.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(120_000), "the executor did not end");
        return output.Result;
    }

    [Fact]
    public void RunsTheSavedWorkflowWithTheCommandLineArguments()
    {
        var dir = CopyExecutor();
        var workflow = FluentWorkflow.Create("Arguments")
            .TriggerOnce()
            .Set("text", "a + \"|\" + q + \"|\" + key + \"|\" + flag + \"|\" + last")
            .Then
            .Set("data", "System.Text.Encoding.UTF8.GetBytes(text)")
            .Then
            .WriteFile("out.txt", "data")
            .Build();
        using (var managed = new ManagedWorkflow())
        {
            managed.CreateNew(workflow);
            Directory.CreateDirectory(Path.Combine(dir, "workflows"));
            File.WriteAllBytes(Path.Combine(dir, "workflows", "arguments.awfc"), managed.Save());
        }

        var output = RunExecutor(dir, "--a=b=c", "--q=\"quoted\"", "--flag", "--key", "value", "plain", "--last");

        Assert.Contains("Finished.", output);
        Assert.Equal("b=c|quoted|value||", File.ReadAllText(Path.Combine(dir, "out.txt")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(dir, "logs")));
    }

    [Fact]
    public void WithoutWorkflowFilesNothingRuns()
    {
        var output = RunExecutor(CopyExecutor());

        Assert.Contains("No workflow found to execute.", output);
    }
}
