using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using evleren;
using LauncherServer;
using Newtonsoft.Json;
using Xunit;

namespace Launcher.Tests
{
    // Main.cs's members are private: they are reached by reflection, as the program calls them.
    public class LauncherTests
    {
        /// <summary>
        /// Static initialisers run in textual order, so Root exists before StartServer uses it to
        /// initialise Server.
        /// </summary>
        static readonly string Root = Directory.CreateTempSubdirectory().FullName;
        static readonly string Server = StartServer();
        static readonly Type Program = typeof(GameInfo).Assembly.GetType("evleren.Program");

        static string StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string server = "http://127.0.0.1:" + port;
            StandIn.Start(port, Root);
            Directory.CreateDirectory(Path.Combine(Root, "api"));
            // These are set during static initialisation, so they are in place before any test
            // method calls into Program.
            Environment.SetEnvironmentVariable("LAUNCHER_SERVER", server);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            return server;
        }

        static MethodInfo Method(string name) => Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Returns the method's Task so a test can await it; the cast fails if the named method
        /// does not return a Task.
        /// </summary>
        static Task Call(string name, params object[] args) => (Task)Method(name).Invoke(null, args);
        static Task<T> Call<T>(string name, params object[] args) => (Task<T>)Method(name).Invoke(null, args);

        static GameInfo ServeGame(string name, string entry, string content)
        {
            File.WriteAllText(Path.Combine(Root, name + ".txt"), "2.0");
            using (var zip = ZipFile.Open(Path.Combine(Root, name + ".zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(content);
            return new GameInfo { name = name, folder = name, version_url = Server + "/" + name + ".txt", download_url = Server + "/" + name + ".zip" };
        }

        [Fact]
        public async Task RegistersLogsInAndResumesSession()
        {
            string session = (string)Method("GetSessionPath").Invoke(null, null);
            Assert.True(await Call<bool>("SendAuthRequest", "register", "ivan", "secret", ""));
            // The session file is expected to hold the token returned by the register call.
            string token = File.ReadAllText(session);
            Assert.False(await Call<bool>("SendAuthRequest", "register", "ivan", "other", ""));
            Assert.False(await Call<bool>("SendAuthRequest", "login", "ivan", "wrong", ""));
            Assert.Equal(token, File.ReadAllText(session));
            Assert.True(await Call<bool>("SendAuthRequest", "login", "ivan", "secret", ""));
            // NewToken makes a fresh Guid on each login, so a successful login must replace the
            // stored token.
            Assert.NotEqual(token, File.ReadAllText(session));
            Assert.True(await Call<bool>("CheckAndExtendSessionAsync"));
        }

        [Fact]
        public async Task ListsServedGamesOrNullWithoutList()
        {
            var games = new[] { new GameInfo { id = "1", name = "Demo", folder = "Demo", exe = "Demo.exe", version_url = Server + "/v.txt", download_url = Server + "/d.zip" } };
            string list = Path.Combine(Root, "api", "games.json");
            File.WriteAllText(list, JsonConvert.SerializeObject(games));
            // The lists are compared as serialized JSON rather than by object reference.
            Assert.Equal(JsonConvert.SerializeObject(games), JsonConvert.SerializeObject(await Call<List<GameInfo>>("GetGamesList")));
            File.Delete(list);
            Assert.Null(await Call<List<GameInfo>>("GetGamesList"));
        }

        [Fact]
        public async Task InstallsGameThenSkipsCurrentVersion()
        {
            GameInfo game = ServeGame("good", "data/a.txt", "hello");
            string dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "good");
            await Call("ProcessGameUpdate", game, dir);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "data", "a.txt")));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(dir, "version.txt")));
            File.Delete(Path.Combine(Root, "good.zip"));
            // This passes only if the matching version.txt ("2.0") makes the second call skip the
            // download.
            await Call("ProcessGameUpdate", game, dir); // a download now would fail with 404
        }

        [Fact]
        public async Task RefusesArchivePathLeavingGameFolder()
        {
            // The entry "../x" would resolve to a file named x beside the game folder, inside
            // parent.
            GameInfo game = ServeGame("bad", "../x", "evil");
            string parent = Directory.CreateTempSubdirectory().FullName;
            await Assert.ThrowsAsync<IOException>(() => Call("ProcessGameUpdate", game, Path.Combine(parent, "bad")));
            Assert.False(File.Exists(Path.Combine(parent, "x")));
            // Nothing may be extracted outside the game folder, and no version.txt may be recorded
            // for the failed install.
            Assert.False(File.Exists(Path.Combine(parent, "bad", "version.txt")));
        }

        [Fact]
        public async Task LeavesLauncherAloneWhenVersionIsCurrent()
        {
            // GetRawConstantValue reads the const LauncherVersion, so the served version equals
            // the running one.
            File.WriteAllText(Path.Combine(Root, "api", "launcher_version.php"), (string)Program.GetField("LauncherVersion", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue());
            File.WriteAllBytes(Path.Combine(Root, "launcher.exe"), new byte[] { 1 });
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured to check that nothing is printed; restoring it in finally
            // keeps later output intact even if the call throws.
            Console.SetOut(output);
            try { await Call("ForceUpdateLauncher"); } finally { Console.SetOut(console); }
            Assert.Equal("", output.ToString());
            // No replacement file may be written next to the running test host's executable.
            Assert.False(File.Exists(Process.GetCurrentProcess().MainModule.FileName + ".new"));
        }
    }
}
