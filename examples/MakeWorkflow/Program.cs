// README example: the shortest way to make an .awfc that the executor (005) runs.
// Usage: dotnet run --project examples/MakeWorkflow -- <workflows folder>
using Jalvivex.Workflows.Extensions.Services;
using Jalvivex.Workflows.Fluent;

var folder = args.Length > 0 ? args[0] : "workflows";
var workflow = FluentWorkflow.Create("Hello")
    .TriggerOnce()
    .Set("greeting", "\"Hello, \" + name")
    .Then
    .Set("data", "System.Text.Encoding.UTF8.GetBytes(greeting)")
    .Then
    .WriteFile("hello.txt", "data")
    .Then
    .PrintExpression("greeting")
    .Build();

using var managed = new ManagedWorkflow();
managed.CreateNew(workflow);
Directory.CreateDirectory(folder);
File.WriteAllBytes(Path.Combine(folder, "hello.awfc"), managed.Save());
Console.WriteLine($"Saved {Path.Combine(folder, "hello.awfc")}");
