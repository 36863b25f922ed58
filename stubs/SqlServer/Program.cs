// Start of the SQL Server stand-in: dotnet run --project stubs/SqlServer -- <port> <database file> [schema.sql]
using SqlServer;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: SqlServer <port> <database file> [schema.sql]");
    return 2;
}

using var server = TdsServer.Start(port, args[1], args.Length > 2 ? args[2] : null);
Console.WriteLine($"Listening on port {server.Port}, database '{args[1]}'. Ctrl+C stops.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
