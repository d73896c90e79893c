using System.Net;
using System.Security.Claims;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.CommandHandlers;
using FubarDev.FtpServer.Commands;
using FubarDev.FtpServer.Features;
using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.ListFormatters;
using FubarDev.FtpServer.ServerCommands;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

namespace StandInDevice;

/// <summary>The device's FTP server on port 21 at its address, rooted at its SD card.</summary>
class SdCardFtp
{
    ServiceProvider Services;
    IFtpServerHost Host;

    public void Start(IPAddress address, string root)
    {
        Stop();
        ServiceCollection services = new();
        services.AddLogging();
        services.Configure<DotNetFileSystemOptions>(o => o.RootPath = root);
        services.Configure<FtpServerOptions>(o =>
        {
            o.ServerAddress = address.ToString();
            o.Port = 21;
        });
        services.AddFtpServer(builder => builder.UseDotNetFileSystem());
        services.AddSingleton<IMembershipProvider, FtpUserMembership>();
        // Scanned after the package's own handlers, so that its LIST is the one used.
        services.AddSingleton<IFtpCommandHandlerScanner>(new AssemblyFtpCommandHandlerScanner(typeof(SdCardFtp).Assembly));
        Services = services.BuildServiceProvider();
        Host = Services.GetRequiredService<IFtpServerHost>();
        Host.StartAsync(CancellationToken.None).Wait();
        Console.WriteLine($"FTP server on {address}:21, root {root}");
    }

    public void Stop()
    {
        if (Host == null)
            return;
        Host.StopAsync(CancellationToken.None).Wait();
        Services.Dispose();
        Host = null;
        Console.WriteLine("FTP server stopped");
    }

    /// <summary>The program logs in as ftpuser; the stand-in takes any password for it.</summary>
    class FtpUserMembership : IMembershipProvider
    {
        public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
        {
            if (username != "ftpuser")
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
            ClaimsIdentity identity = new([new Claim(ClaimTypes.Name, username)], "ftp");
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
        }
    }

    /// <summary>
    /// LIST as the device answers it: a Unix long listing without the "." and ".." entries
    /// (SDCardBrowser would walk into them).
    /// </summary>
    [FtpCommandHandler("LIST")]
    public class ListWithoutDotEntries : FtpCommandHandler
    {
        public override async Task<IFtpResponse> Process(FtpCommand command, CancellationToken cancellationToken)
        {
            IFileSystemFeature fs = Connection.Features.Get<IFileSystemFeature>();
            IUnixDirectoryEntry directory = fs.CurrentDirectory;
            string path = command.Argument.Split(' ').LastOrDefault(a => a.Length > 0 && !a.StartsWith('-'));
            if (path != null)
            {
                var found = await fs.FileSystem.SearchEntryAsync(fs.Path.Clone(), path, cancellationToken);
                if (found?.Entry is not IUnixDirectoryEntry entry)
                    return new FtpResponse(550, "Directory not found.");
                directory = entry;
            }
            var entries = await fs.FileSystem.GetEntriesAsync(directory, cancellationToken);
            var writer = CommandContext.FtpContext.ServerCommandWriter;
            await writer.WriteAsync(new SendResponseServerCommand(new FtpResponse(150, "Opening data connection.")), cancellationToken);
            await writer.WriteAsync(new DataConnectionServerCommand(async (data, ct) =>
            {
                LongListFormatter formatter = new();
                using StreamWriter lines = new(data.Stream, new System.Text.UTF8Encoding(false), 4096, true) { NewLine = "\r\n" };
                foreach (IUnixFileSystemEntry item in entries)
                    await lines.WriteLineAsync(formatter.Format(item, item.Name));
                return null;
            }, command), cancellationToken);
            return null;
        }
    }
}
