using System.Threading.Tasks;
using Jalvivex.Workflows;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Tasks;
using Jalvivex.Workflows.Triggers;
using Xunit;

public class WorkflowTests
{
    /// <summary>Resolves its expression against the run's data and sets the result as "result".</summary>
    private sealed class ResolveTask : WorkflowTaskBase
    {
        public string Expression { get; set; }

        protected override Task<bool> DoAsync(IWorkflowDataContext context)
        {
            SetOutput(context, "result", Resolve(Expression, context));
            return Task.FromResult(true);
        }
    }

    private static async Task<IWorkflowDataContext> RunOnce(string expression, int factor = 0)
    {
        var workflow = new Workflow();
        var input = WorkflowDataContext.Create(workflow);
        input["factor"] = factor;
        await workflow.AddTriggerAsync(new OneTimeTrigger());
        await workflow.AddTaskAsync(new ResolveTask { Expression = expression });
        return await workflow.StartAsync(input).WaitAsync(System.TimeSpan.FromSeconds(60));
    }

    [Fact]
    public async Task OneTimeTriggerRunsTheTasksWithTheGivenVariables()
    {
        var result = await RunOnce("=factor * 2", 21);

        Assert.Equal(42, result["result"]);
    }

    [Theory]
    [InlineData("plain text", "plain text")]
    [InlineData("==literal", "=literal")]
    public async Task TextThatIsNoExpressionStaysText(string setting, string expected)
    {
        var result = await RunOnce(setting);

        Assert.Equal(expected, result["result"]);
    }

    [Fact]
    public async Task AnExpressionThatDoesNotCompileFailsTheRun()
    {
        var error = await Assert.ThrowsAnyAsync<System.Exception>(() => RunOnce("=unknownVariable + 1"));

        Assert.Contains("does not compile", error.Message);
    }
}
