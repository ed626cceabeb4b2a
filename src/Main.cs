/*
 * A console game launcher that first replaces itself when the server reports a different launcher
 * version, then restores a saved session or runs a login/register menu, and finally loops over a
 * menu of games fetched as JSON. Each game's installed version is read from a version.txt in its
 * folder and compared with a plain-text version served per game; choosing a game downloads a zip
 * and extracts it over that folder. Session tokens returned by the auth endpoint are stored in a
 * file under the user's application-data folder and reused by session checks and password changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace evleren
{
    /// <summary>
    /// Entry of the games list; the lowercase property names mirror the JSON keys Json.NET binds
    /// to.
    /// </summary>
    public class GameInfo
    {
        public string id { get; set; }
        public string name { get; set; }
        public string folder { get; set; }
        public string exe { get; set; }
        /// <summary>
        /// Endpoint returning the game's current version as plain text, compared after trimming.
        /// </summary>
        public string version_url { get; set; }
        public string download_url { get; set; }
    }

    class Program
    {
        /// <summary>
        /// One shared client serves every version, list and auth request.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        private const string LauncherVersion = "1.0.2";
        /// <summary>
        /// When set, this variable replaces the base address of all four URLs below; otherwise each
        /// falls back to its built-in default host.
        /// </summary>
        private static readonly string Server = Environment.GetEnvironmentVariable("LAUNCHER_SERVER");
        private static readonly string LauncherVersionUrl = (Server ?? "https://api.launcher.example") + "/api/launcher_version.php";
        private static readonly string LauncherDownloadUrl = (Server ?? "https://launcher.example") + "/launcher.exe";
        private static readonly string GamesListUrl = (Server ?? "https://api.launcher.example") + "/api/games.json";
        private static readonly string AuthUrl = (Server ?? "https://api.launcher.example") + "/api/auth.php";

        static async Task Main(string[] args)
        {
            Console.Title = "Seldera 3D Launcher v" + LauncherVersion;
            Console.OutputEncoding = Encoding.UTF8;

            // Runs before authentication, so an outdated launcher exits here and never reaches the
            // menus.
            await ForceUpdateLauncher();

            if (!await CheckAndExtendSessionAsync())
            {
                if (!await AuthMenu()) return;
            }

            while (true)
            {
                try
                {
                    Console.Clear();
                    DisplayShutdownTimer();
                    Console.WriteLine("=== Seldera 3D Launcher | v" + LauncherVersion + " [Актуален] ===");
                    Console.WriteLine("----------------------------------------------------------");
                    // A null list means a network or JSON failure; throwing sends it to the catch
                    // below, which shows the message and redraws after a key press.
                    List<GameInfo> games = await GetGamesList();
                    if (games == null) throw new Exception("Ошибка связи с сервером (games.json).");

                    for (int i = 0; i < games.Count; i++)
                    {
                        // Missing version.txt shows a placeholder that never equals a server
                        // version, so the game is marked for update.
                        string localVer = File.Exists(Path.Combine(FindGamePath(games[i].folder), "version.txt")) ? File.ReadAllText(Path.Combine(FindGamePath(games[i].folder), "version.txt")).Trim() : "Нет";
                        // One request per game on every redraw; a failure here aborts the whole
                        // listing into the catch.
                        string serverVer = (await client.GetStringAsync(games[i].version_url)).Trim();
                        string status = localVer == serverVer ? "OK" : "ОБНОВИТЬ";
                        Console.WriteLine(i + 1 + ". " + games[i].name + " | v" + localVer + " | [" + status + "]");
                    }

                    Console.WriteLine("----------------------------------------------------------");
                    // Account items follow the games: with 2 games, 3 changes the password, 4 logs
                    // out and 5 exits.
                    Console.WriteLine(games.Count + 1 + ". [АККАУНТ] Сменить пароль");
                    Console.WriteLine(games.Count + 2 + ". [АККАУНТ] Выйти из профиля");
                    Console.WriteLine(games.Count + 3 + ". Выход");

                    Console.Write("\nВыберите действие (или нажмите Enter для обновления таймера): ");
                    string input = Console.ReadLine();
                    if (string.IsNullOrEmpty(input)) continue;
                    if (!int.TryParse(input, out int c)) continue;

                    if (c == games.Count + 3) break;
                    // Logging out deletes the stored token before re-authenticating; leaving the
                    // auth menu ends the launcher.
                    if (c == games.Count + 2) { File.Delete(GetSessionPath()); if (!await AuthMenu()) break; continue; }
                    if (c == games.Count + 1) { await ChangePasswordUI(); continue; }
                    if (c >= 1 && c <= games.Count)
                    {
                        var sel = games[c - 1];
                        await ProcessGameUpdate(sel, FindGamePath(sel.folder));
                        Console.WriteLine("\n[Успех] Нажмите любую клавишу...");
                        Console.ReadKey();
                    }
                }
                catch (Exception ex) { Console.WriteLine("\n[Ошибка] " + ex.Message); Console.ReadKey(); }
            }
        }

        /// <summary>
        /// Counts down to a fixed UTC deadline; once it has passed, the process exits after a key
        /// press instead of showing the menu.
        /// </summary>
        private static void DisplayShutdownTimer()
        {
            DateTime target = new DateTime(2026, 04, 12, 13, 00, 0, DateTimeKind.Utc);
            TimeSpan left = target - DateTime.UtcNow;
            Console.BackgroundColor = ConsoleColor.DarkRed;
            Console.ForegroundColor = ConsoleColor.White;
            if (left.TotalSeconds <= 0)
            {
                Console.WriteLine(" >>> ДОСТУП ЗАКРЫТ: ВРЕМЯ ИСТЕКЛО <<< ");
                Console.ResetColor();
                Console.WriteLine("\nНажмите любую клавишу для выхода...");
                Console.ReadKey();
                Environment.Exit(0);
            }
            else if (left.TotalDays >= 1)
            {
                // Whole days are truncated, so 1 day 5 hours shows as 1.
                Console.WriteLine(" >>> ДО ЗАКРЫТИЯ СЕРВЕРОВ: " + (int)left.TotalDays + " ДН. <<< ");
            }
            else
            {
                // Under one day, Hours is the full remainder, so 3 h 4 min 5 s prints 03:04:05.
                Console.WriteLine(" >>> ВНИМАНИЕ! ЗАКРЫТИЕ СЕРВЕРОВ ЧЕРЕЗ: " + left.Hours.ToString("D2") + ":" + left.Minutes.ToString("D2") + ":" + left.Seconds.ToString("D2") + " <<< ");
            }
            Console.ResetColor();
            Console.WriteLine();
        }

        private static async Task ForceUpdateLauncher()
        {
            try
            {
                string remote = (await client.GetStringAsync(LauncherVersionUrl)).Trim();
                // Any difference, not only a newer number, triggers the replacement.
                if (remote != LauncherVersion)
                {
                    Console.WriteLine("\n[Критично] Обновление до v" + remote + "...");
                    string cur = Process.GetCurrentProcess().MainModule.FileName;
                    // The new binary is saved beside the running one because the running file
                    // cannot be overwritten while in use.
                    using (WebClient wc = new WebClient()) await wc.DownloadFileTaskAsync(new Uri(LauncherDownloadUrl), cur + ".new");
                    string bat = Path.Combine(Path.GetTempPath(), "upd.bat");
                    // The script waits a second for this process to exit, swaps the files,
                    // restarts the launcher and deletes itself.
                    File.WriteAllText(bat, $"@echo off\ntimeout /t 1\ndel /f /q \"{cur}\"\nmove /y \"{cur}.new\" \"{cur}\"\nstart \"\" \"{cur}\"\ndel \"%~f0\"");
                    Process.Start(new ProcessStartInfo(bat) { CreateNoWindow = true, UseShellExecute = false });
                    // Exiting releases the executable so the script can replace it.
                    Environment.Exit(0);
                }
            }
            catch (Exception) { Console.WriteLine("[!] Ошибка проверки обновлений. Проверьте интернет."); }
        }

        /// <summary>
        /// Returns the first existing game folder under the three library layouts on any ready
        /// drive, otherwise a default path that ProcessGameUpdate creates if needed.
        /// </summary>
        private static string FindGamePath(string folder)
        {
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
                foreach (var s in new[] { "SteamLibrary/steamapps/common", "Steam/steamapps/common", "Program Files (x86)/Steam/steamapps/common" })
                {
                    string path = Path.Combine(d.Name, s, folder);
                    if (Directory.Exists(path)) return path;
                }
            return Path.Combine(@"C:\Program Files (x86)\Steam\steamapps\common", folder);
        }

        private static async Task ProcessGameUpdate(GameInfo game, string dir)
        {
            string remote = (await client.GetStringAsync(game.version_url)).Trim();
            string vFile = Path.Combine(dir, "version.txt");
            // Returns without downloading when the local version already matches.
            if (File.Exists(vFile) && File.ReadAllText(vFile).Trim() == remote) return;
            
            Console.WriteLine("\n[Игра] Обновление " + game.name + "...");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // A single fixed temp file is reused and overwritten for every game download.
            string zip = Path.Combine(Path.GetTempPath(), "g.zip");
            using (WebClient wc = new WebClient())
            {
                wc.DownloadProgressChanged += (s, e) => Console.Write("\rПрогресс: " + e.ProgressPercentage + "%");
                await wc.DownloadFileTaskAsync(new Uri(game.download_url), zip);
            }

            await Task.Run(() => {
                string root = Path.GetFullPath(dir);
                // The trailing separator keeps a sibling such as Game2 from matching a root of
                // Game.
                string rootPrefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
                using (ZipArchive a = ZipFile.OpenRead(zip))
                    foreach (var e in a.Entries)
                    {
                        string dest = Path.GetFullPath(Path.Combine(root, e.FullName));
                        // Each entry is resolved to a full path and rejected if it lands outside
                        // the folder; with root C:\Games\X, an entry ../y.dll resolves to
                        // C:\Games\y.dll and throws.
                        if (!dest.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) && !string.Equals(dest, root, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Недопустимый путь в архиве: " + e.FullName);
                        // Entries with an empty Name are directory records, whose FullName ends in
                        // a slash.
                        if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(dest);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(dest)); e.ExtractToFile(dest, true); }
                    }
            });
            // The version is written only after every entry is extracted, so an interrupted update
            // still shows as needing an update.
            File.WriteAllText(vFile, remote);
        }

        private static async Task ChangePasswordUI()
        {
            Console.Clear();
            Console.Write("Новый пароль: ");
            string np = ReadPassword();
            // The stored token identifies the account; a missing session file throws here and is
            // reported by the menu loop's catch.
            var c = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("action", "change_password"), new KeyValuePair<string, string>("token", File.ReadAllText(GetSessionPath())), new KeyValuePair<string, string>("new_password", np) });
            Console.WriteLine((await (await client.PostAsync(AuthUrl, c)).Content.ReadAsStringAsync()).Trim() == "ok" ? "Пароль изменен!" : "Ошибка.");
            await Task.Delay(2000);
        }

        private static async Task<bool> AuthMenu()
        {
            while (true)
            {
                Console.Clear();
                Console.WriteLine("1. Вход | 2. Регистрация | 3. Выход");
                string c = Console.ReadLine();
                if (c == "3") return false;
                // Any input other than 2 or 3 is treated as login.
                bool s = c == "2" ? await RegisterAsync() : await LoginAsync();
                if (s) return true;
                Console.WriteLine("Ошибка! Нажмите клавишу...");
                Console.ReadKey();
            }
        }

        private static async Task<bool> CheckAndExtendSessionAsync()
        {
            string p = GetSessionPath();
            // A token the server replaces is rewritten by SendAuthRequest, so a successful check
            // also refreshes the stored session.
            return File.Exists(p) && await SendAuthRequest("check_session", "", "", File.ReadAllText(p));
        }

        private static async Task<bool> LoginAsync() { Console.Write("Логин: "); string u = Console.ReadLine(); Console.Write("Пароль: "); return await SendAuthRequest("login", u, ReadPassword(), ""); }
        private static async Task<bool> RegisterAsync() { Console.Write("Логин: "); string u = Console.ReadLine(); Console.Write("Пароль: "); return await SendAuthRequest("register", u, ReadPassword(), ""); }

        /// <summary>
        /// Succeeds on a reply of ok, or on a reply longer than 20 characters with no whitespace,
        /// which is saved as the new session token; any other reply, a non-success status or an
        /// exception yields false.
        /// </summary>
        private static async Task<bool> SendAuthRequest(string act, string u, string p, string t = "")
        {
            try {
                var c = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("action", act), new KeyValuePair<string, string>("username", u), new KeyValuePair<string, string>("password", p), new KeyValuePair<string, string>("token", t) });
                string r = (await (await client.PostAsync(AuthUrl, c)).EnsureSuccessStatusCode().Content.ReadAsStringAsync()).Trim();
                if (r == "ok") return true;
                if (r.Length > 20 && !r.Any(char.IsWhiteSpace)) { File.WriteAllText(GetSessionPath(), r); return true; }
            } catch { }
            return false;
        }

        /// <summary>
        /// Echoes an asterisk per key; Backspace drops the last character and erases its asterisk
        /// with backspace-space-backspace, and is ignored on an empty password.
        /// </summary>
        private static string ReadPassword() { string p = ""; ConsoleKeyInfo k; while ((k = Console.ReadKey(true)).Key != ConsoleKey.Enter) { if (k.Key == ConsoleKey.Backspace && p.Length > 0) { p = p.Remove(p.Length - 1); Console.Write("\b \b"); } else if (k.Key != ConsoleKey.Backspace) { p += k.KeyChar; Console.Write("*"); } } Console.WriteLine(); return p; }
        private static string GetSessionPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "seldera_session.txt");
        /// <summary>
        /// Any network or deserialization failure returns null rather than throwing.
        /// </summary>
        private static async Task<List<GameInfo>> GetGamesList() { try { return JsonConvert.DeserializeObject<List<GameInfo>>(await client.GetStringAsync(GamesListUrl)); } catch { return null; } }
    }
}
