// Stand-in for the launcher's web server and its sign-in service, which can't be had here.
// GET sends the file under ROOT at the request's path (404 where there is none);
// POST /api/auth.php answers the launcher's sign-in form, users and tokens kept in memory.
// Usage: LauncherServer PORT ROOT
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace LauncherServer
{
    public static class StandIn
    {
        static readonly Dictionary<string, string> users = new Dictionary<string, string>();
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/, serving " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string root)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () => { while (listener.IsListening) Handle(await listener.GetContextAsync(), root); });
            return listener;
        }

        static void Handle(HttpListenerContext c, string root)
        {
            byte[] body;
            if (c.Request.HttpMethod == "POST" && c.Request.Url.LocalPath == "/api/auth.php")
                using (var r = new StreamReader(c.Request.InputStream)) body = Encoding.UTF8.GetBytes(Auth(HttpUtility.ParseQueryString(r.ReadToEnd())));
            else
            {
                string file = Path.Combine(root, c.Request.Url.LocalPath.TrimStart('/'));
                if (File.Exists(file)) body = File.ReadAllBytes(file);
                else { c.Response.StatusCode = 404; body = new byte[0]; }
            }
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        static string Auth(NameValueCollection f)
        {
            string u = f["username"] ?? "", t = f["token"] ?? "";
            switch (f["action"])
            {
                case "register":
                    if (u == "" || users.ContainsKey(u)) return "error";
                    users[u] = f["password"];
                    return NewToken(u);
                case "login": return users.TryGetValue(u, out string p) && p == f["password"] ? NewToken(u) : "error";
                case "check_session": return tokens.ContainsKey(t) ? "ok" : "error";
                case "change_password":
                    if (!tokens.TryGetValue(t, out string name)) return "error";
                    users[name] = f["new_password"];
                    return "ok";
                default: return "error";
            }
        }

        static string NewToken(string user)
        {
            string t = Guid.NewGuid().ToString("N");
            tokens[t] = user;
            return t;
        }
    }
}
