// Stand-in for a mail server, so SendMailTask (003) can run here: a small SMTP receiver on the
// SmtpServer package. It accepts the SMTP conversation on the given port (no TLS, no sign-in) and
// writes each received message, as sent, to its own .eml file in the given folder.
// Start: dotnet run --project stubs/SmtpReceiver -- <port> <folder>, then point the task's Host at
// localhost and its Port at that port, with Enable SSL off.
using System.Buffers;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpReceiver;

public sealed class FolderMessageStore(string folder) : MessageStore
{
    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
        await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
        return SmtpResponse.Ok;
    }

    /// <summary>Receives mail on the port until the token is cancelled.</summary>
    public static Task RunAsync(int port, string folder, CancellationToken cancellationToken)
    {
        var options = new SmtpServerOptionsBuilder().ServerName("localhost").Port(port).Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new FolderMessageStore(folder));
        return new SmtpServer.SmtpServer(options, services).StartAsync(cancellationToken);
    }

    public static Task Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: SmtpReceiver <port> <folder>");
            return Task.CompletedTask;
        }

        Console.WriteLine($"Receiving mail on port {port} into {Path.GetFullPath(args[1])}");
        return RunAsync(port, args[1], CancellationToken.None);
    }
}
