using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvetix;
using Garvetix.Gui.Multiplayer;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Gui;
using Halfling.Logging;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// Parts of the game that its start, main loop and game states set going: the official servers,
/// the freeze log, and the mode's rules of a game.
/// </summary>
[Collection("Gui")]
public class StartedPartsTests : IDisposable
{
    private readonly BootedGame _game = new BootedGame();
    private HttpListener _services;

    public void Dispose()
    {
        _game.Dispose();
        _services?.Close();
    }

    [Fact]
    public void OfficialServers_DownloadedAtStart_AreListedInTheOnlineLobby()
    {
        Serve(new Dictionary<string, string> { ["/servers.txt"] = "OfficialServers [ { Name = \"Official 1\"; Address = \"127.0.0.1\"; Port = 1 } ]\n" });
        var title = _game.Boot();
        RunFramesUntil(() => ServerListManager.OfficialServers.Any(s => s.Name == "Official 1"), "the official servers");

        Click(title, "TitleScreen/Multiplayer");
        var lobby = RunFramesUntilTop<OnlineLobbyScreen>();
        Assert.Contains(lobby.RootWidget.GetChainedWidgets(true).OfType<SelectableButton>(), b => b.Text == "Official 1");
    }

    [Fact]
    public void MainLoop_HeldStillPastTheDetectorsLimit_WritesTheFrozenStacksToTheLog()
    {
        var dataHome = Directory.CreateTempSubdirectory("garvetix-freeze-");
        try
        {
            var start = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(StartedPartsTests).Assembly.Location, "freeze" } };
            start.Environment["XDG_DATA_HOME"] = dataHome.FullName;
            using var process = Process.Start(start);
            Assert.True(process.WaitForExit(TimeSpan.FromSeconds(120)));
            string log = File.ReadAllText(Directory.GetFiles(dataHome.FullName, "log.txt", SearchOption.AllDirectories).Single());
            Assert.Contains("Game froze for longer than", log);
            // The helper's stacks show the main thread where it was held.
            Assert.Contains(nameof(HoldMainLoop), log);
        }
        finally
        {
            dataHome.Delete(true);
        }
    }

    /// <summary>
    /// The game of <see cref="MainLoop_HeldStillPastTheDetectorsLimit_WritesTheFrozenStacksToTheLog"/>, in this test
    /// assembly started as a program (see <see cref="Tests.Server.Player"/>): once the title screen is up, a frame
    /// holds the main loop until the log has the frozen stacks, then the game exits.
    /// </summary>
    internal static int Freeze()
    {
        TitleScreenTests.RunAppUntilTitle(_ =>
        {
            HoldMainLoop();
            GameApp.UserExit();
        });
        return Environment.ExitCode;
    }

    private static void HoldMainLoop()
    {
        SpinWait.SpinUntil(() =>
        {
            using var reader = new StreamReader(new FileStream(Logger.LogFile!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Contains("ManagedThreadId");
        }, TimeSpan.FromSeconds(90));
    }

    /// <summary>
    /// A local HTTP listener on a free port, set as Settings.ServicesUrl: it answers each path of
    /// <paramref name="bodies"/> with its body, any other with Not Found.
    /// </summary>
    private void Serve(Dictionary<string, string> bodies)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Settings.ServicesUrl = $"http://127.0.0.1:{port}/";
        _services = new HttpListener();
        _services.Prefixes.Add(Settings.ServicesUrl);
        _services.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await _services.GetContextAsync();
                if (bodies.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }
}
