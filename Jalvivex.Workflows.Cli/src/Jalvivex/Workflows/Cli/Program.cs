using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Extensions.Services;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Jalvivex.Workflows.Cli;

internal static class Program
{
	private static ILogger? _logger;

	[STAThread]
	static async Task Main()
	{
		Console.Title = "Jalvivex Workflow Executor";

		var logFolder = Path.Combine(AppContext.BaseDirectory, "logs");
		if (!Directory.Exists(logFolder))
			Directory.CreateDirectory(logFolder);

		// Initialize Serilog
		Log.Logger = new LoggerConfiguration()
			.MinimumLevel.Information() // Global minimum level
			.Enrich.FromLogContext()
			.WriteTo.Console(
					outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
			.WriteTo.File(
					path: Path.Combine(logFolder, "jalvivex-.log"),
					rollingInterval: RollingInterval.Day,
					retainedFileCountLimit: 31,
					outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
			.CreateLogger();

		// dispose is false because Log.CloseAndFlushAsync in the finally block owns the Serilog
		// logger.
		var loggerFactory = new SerilogLoggerFactory(Log.Logger, dispose: false);
		_logger = loggerFactory.CreateLogger("Jalvivex.Workflows.Cli");

		try
		{
			var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "workflows");
			if (!Directory.Exists(local)) Directory.CreateDirectory(local);

			var packageFolder = Path.Combine(AppContext.BaseDirectory, ".packages");
			if (!Directory.Exists(packageFolder)) Directory.CreateDirectory(packageFolder);

			string[] files = Directory.GetFiles(local, "*.awfc", SearchOption.AllDirectories);

			byte[] data = [];

			if (files.Length > 1)
			{
				_logger.LogInformation("Select a workflow file:");

				for (int i = 0; i < files.Length; i++)
				{
					string file = files[i];
					_logger.LogInformation("\t{Index} - {FileName}", i, Path.GetFileName(file));
				}

				_logger.LogInformation("--- EOF ---");

				Console.Write("> ");
				string? input = Console.ReadLine();
				// A non-numeric or out-of-range choice throws here and ends the run through the
				// outer catch.
				int inputInt = int.Parse(input!);

				data = await File.ReadAllBytesAsync(files[inputInt]);
			}
			else if (files.Length == 1)
			{
				data = await File.ReadAllBytesAsync(files.First());
			}

			// Also reached when the folder holds no .awfc files, since data starts empty.
			if (data.Length == 0)
			{
				_logger.LogWarning("No workflow found to execute.");
				return;
			}

			_logger.LogInformation("Loading...");
			AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
			using var workflow = new ManagedWorkflow(loggerFactory, new DotNetAssemblyLoaderProxyService(loggerFactory));
			workflow.Load(data, true, packageFolder);
			Console.Title = workflow.Name;
			// Unhooked after loading, so only assemblies loaded while the workflow loads are
			// logged.
			AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomain_AssemblyLoad;
			_logger.LogInformation("Done.");

			_logger.LogInformation("Starting workflow {WorkflowName}...", workflow.Name);

			IWorkflowDataContext context = WorkflowDataContext.Create(workflow.GetWorkflow());

			// --- Parse command-line arguments into the data context ---
			string[] args = Environment.GetCommandLineArgs();
			try
			{
				for (int i = 1; i < args.Length; i++)
				{
					string arg = args[i];
					// Arguments without a leading "--" are skipped; a bare "--" is ignored too.
					if (arg.StartsWith("--") && arg.Length > 2)
					{
						string key = arg.Substring(2);
						int eqIndex = key.IndexOf('=');
						// eqIndex 0 ("--=x") is treated as a flag whose whole text, "=x", becomes
						// the key.
						if (eqIndex > 0)
						{
							string argKey = key.Substring(0, eqIndex);
							// Only the first '=' splits, so "--a=b=c" stores key "a" with value
							// "b=c".
							string argValue = key.Substring(eqIndex + 1).Trim('"');
							context[argKey] = argValue;
						}
						else if (eqIndex < 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--"))
						{
							string argKey = key;
							string argValue = args[++i].Trim('"');
							context[argKey] = argValue;
						}
						else
						{
							context[key] = string.Empty;
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Failed to parse command-line arguments.");
			}

			await workflow.StartAsync(context);

			_logger.LogInformation("Finished.");
		}
		catch (Exception ex)
		{
			_logger.LogCritical(ex, "Unhandled exception during workflow execution.");
		}
		finally
		{
			// Runs even after the early return, so buffered file output is written out.
			await Log.CloseAndFlushAsync();
		}
	}

	private static void CurrentDomain_AssemblyLoad(object? sender, AssemblyLoadEventArgs args) =>
		_logger?.LogDebug("Loaded assembly: {Assembly}", Path.GetFileName(args?.LoadedAssembly?.Location));
}
