using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using evleren;
using LauncherServer;
using Xunit;

namespace Launcher.Tests
{
    // Main.cs's members are private: they are reached by reflection, as the program calls them.
    public class LauncherTests
    {
        static readonly string Root = Directory.CreateTempSubdirectory().FullName;
        static readonly string Server = StartServer();
        static readonly Type Program = typeof(GameInfo).Assembly.GetType("evleren.Program");

        static string StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            StandIn.Start(port, Root);
            Directory.CreateDirectory(Path.Combine(Root, "api"));
            Environment.SetEnvironmentVariable("LAUNCHER_SERVER", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            return "http://127.0.0.1:" + port;
        }

        static MethodInfo Method(string name) => Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        static Task<T> Call<T>(string name, params object[] args) => (Task<T>)Method(name).Invoke(null, args);

        [Fact]
        public async Task RegistersLogsInAndResumesSession()
        {
            string session = (string)Method("GetSessionPath").Invoke(null, null);
            Assert.True(await Call<bool>("SendAuthRequest", "register", "ivan", "secret", ""));
            string token = File.ReadAllText(session);
            Assert.False(await Call<bool>("SendAuthRequest", "register", "ivan", "other", ""));
            Assert.False(await Call<bool>("SendAuthRequest", "login", "ivan", "wrong", ""));
            Assert.Equal(token, File.ReadAllText(session));
            Assert.True(await Call<bool>("SendAuthRequest", "login", "ivan", "secret", ""));
            Assert.NotEqual(token, File.ReadAllText(session));
            Assert.True(await Call<bool>("CheckAndExtendSessionAsync"));
        }
    }
}
