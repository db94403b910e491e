/*
 * An end-to-end test. It starts the API stub on a free loopback port with the one pairing code
 * GOOD2345. It then runs the built agent with HOME and XDG_DATA_HOME pointed into a temporary
 * folder, so all agent files stay there. The configure, pair, once and status verbs are checked by
 * their exit codes and output. The test then reads the agent's state.json for the Chest counts
 * and, after the API is killed, checks the line the API printed for the synced match.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace ChestCounter.Tests;

public class AgentTests
{
    [Fact]
    public async Task PairsParsesAndSyncsAReplay()
    {
        // Port 0 makes the operating system choose a free port; the listener is then stopped so
        // the API can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var api = Process.Start(Built.Start("dotnet", Built.Api, "--urls", $"http://127.0.0.1:{port}", "--codes", "GOOD2345"))!;
        // The API's standard output is read asynchronously from the start, so a full pipe cannot
        // block the API and all its printed lines are available once it is killed.
        var served = api.StandardOutput.ReadToEndAsync();
        try
        {
            // Polls up to 100 times with 100 ms pauses, about ten seconds in all, until a TCP
            // connect succeeds.
            for (var tries = 0; !Reachable(port); tries++) { Assert.True(tries < 100, "API did not start"); Thread.Sleep(100); }
            var home = Directory.CreateTempSubdirectory().FullName;
            var data = Path.Combine(home, ".local", "share");
            var demos = Directory.CreateDirectory(Path.Combine(data, "FortniteGame", "Saved", "Demos")).FullName;
            (int Code, string Out, string Err) Agent(params string[] args)
            {
                var start = Built.Start(Built.Agent, args);
                start.Environment["HOME"] = home;
                start.Environment["XDG_DATA_HOME"] = data;
                return Built.Run(start);
            }

            // A non-http URL makes configure exit with code 2, while a pairing code the API
            // refuses gives exit code 1 and a "Pairing rejected:" message on standard error.
            Assert.Equal(2, Agent("configure", "ftp://127.0.0.1").Code);
            Assert.Equal(0, Agent("configure", $"http://127.0.0.1:{port}").Code);
            var rejected = Agent("pair", "WRONG123");
            Assert.Equal(1, rejected.Code);
            Assert.StartsWith("Pairing rejected:", rejected.Err);
            Assert.Equal(0, Agent("pair", "GOOD2345").Code);

            var replay = Path.Combine(demos, "match.replay");
            File.Copy(Built.Sample, replay);
            File.SetLastWriteTimeUtc(replay, DateTime.UtcNow.AddMinutes(-1));
            var once = Agent("once");
            Assert.Equal(0, once.Code);
            Assert.Contains("Synced ", once.Out);
            Assert.Contains("Queued: 0; Synced: 1", Agent("status").Out);

            var state = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "FortniteChestCounter", "state.json")))!;
            // After a successful sync, the Queue in state.json still holds the entry, and the
            // first byType row of its payload is Chest.
            var chest = state["Queue"]![0]!["Payload"]!["match"]!["byType"]![0]!;
            Assert.Equal("""{"type":"Chest","opened":5,"broken":3,"ownerOpened":2,"ownerBroken":1,"teammatesOpened":1,"teammatesBroken":1,"unattributedOpened":1,"unattributedBroken":1}""", chest.ToJsonString());
        }
        finally { api.Kill(); api.WaitForExit(); }
        // Awaited only after the kill, when the output stream has ended. The substring shows that
        // the synced byType rows run Chest, RareChest, SpriteChest, AmmoBox, FoodBox, with no
        // AmphoraChest or WinterChest between them, unlike the parser's seven rows.
        Assert.Contains("opened Chest=5, RareChest=1, SpriteChest=0, AmmoBox=1, FoodBox=0", await served);
    }

    /// <summary>
    /// A connection that succeeds means the API is listening; a refused connection throws
    /// SocketException, which counts as not reachable.
    /// </summary>
    static bool Reachable(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}
