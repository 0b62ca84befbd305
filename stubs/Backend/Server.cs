// Stand-in for every server that the Control Panel and bravilio.dll name (trial-api, api,
// trial-worker, lists, shop and the internet test's address), so the program runs and is tested
// here without the internet. One HttpListener on 127.0.0.1; its state is plain text in a data
// folder, read on each request, so a person can edit it while it runs:
//   users.txt     id|email|password|name|phone|twofactor (1 = two-factor on)
//   sessions.txt  token|email
//   outbox.txt    utc|email|purpose|code: the codes it would email (login, 2fa, trial)
//   shares.txt    account|shareId|name|sharedBy|status, served by /templates/shared
//   heartbeats.txt utc|account|fp, written by /poll
//   revoked.json, version.json, whereami.json: served as they are
// Sign-in is a plain stand-in. Billing answers unpaid: no subscription, no seats, every paid
// operation refused. Licences and trials always refuse: no key, no grant, no add-in bundle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Backend
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _data;
        private static readonly Random Rng = new Random();

        public Server(int port, string dataDir)
        {
            _data = dataDir;
            Directory.CreateDirectory(_data);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: Backend.exe PORT DATA_FOLDER"); return 2; }
            using (Server s = new Server(int.Parse(args[0]), args[1]))
            {
                s.Start();
                Console.WriteLine("Stand-in backend on http://127.0.0.1:" + args[0] + "/, data in " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                // One request at a time, so the text files never see two writers.
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch { return; }
                    try { Handle(ctx); } catch (Exception ex) { Reply(ctx, 500, "{\"error\":" + J(ex.Message) + "}"); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string body;
            using (StreamReader r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
            string[] user = SessionUser(ctx.Request.Headers["Authorization"]);
            int status = 200;
            string reply;
            switch (path)
            {
                // ---------- sign-in ----------
                case "/auth/signup": reply = Signup(body, ref status); break;
                case "/auth/login": reply = Login(body, ref status); break;
                case "/auth/request-code":
                    if (FindUser(Field(body, "email")) == null) reply = Error(404, "No account with this email.", ref status);
                    else { Send(Field(body, "email"), "login"); reply = "{\"ok\":true}"; }
                    break;
                case "/auth/verify-code":
                    reply = CodeMatches(Field(body, "email"), "login", Field(body, "code")) && FindUser(Field(body, "email")) != null
                        ? LoggedIn(FindUser(Field(body, "email"))) : Error(401, "Wrong or expired code.", ref status);
                    break;
                case "/auth/reset-password": reply = Reset(body, ref status); break;
                case "/auth/change-password": reply = ChangePassword(user, body, ref status); break;
                case "/auth/update":
                    if (user == null) { reply = Error(401, "Log in first.", ref status); break; }
                    user[3] = Clean(Field(body, "name")); user[4] = Clean(Field(body, "phone"));
                    SaveUser(user);
                    reply = "{\"ok\":true,\"user\":" + UserJson(user) + "}";
                    break;
                case "/auth/me":
                    reply = user == null ? Error(401, "Log in first.", ref status) : "{\"ok\":true,\"user\":" + UserJson(user) + "}";
                    break;
                // ---------- billing: unpaid ----------
                case "/account/overview":
                    reply = user == null ? Error(401, "Log in first.", ref status)
                        : "{\"ok\":true,\"state\":\"none\",\"addon\":\"none\",\"admin\":{\"email\":" + J(user[1]) + ",\"name\":" + J(user[3])
                          + ",\"phone\":" + J(user[4]) + "},\"seatCount\":{\"total\":0,\"bound\":0,\"free\":0},\"seats\":[]}";
                    break;
                case "/account/activate":
                case "/account/seat/assign":
                case "/seat/change":
                case "/subscription/addon":
                    reply = Error(user == null ? 401 : 402, user == null ? "Log in first." : "This account has no active subscription.", ref status);
                    break;
                case "/account/release":
                case "/release": reply = Error(400, "This computer holds no seat.", ref status); break;
                case "/account/seat/release":
                case "/account/seat/remove":
                case "/account/seat/transfer":
                case "/seat/claim": reply = Error(404, "No seat with this code.", ref status); break;
                case "/cancel": reply = Error(400, "There is no subscription to cancel.", ref status); break;
                case "/status": reply = "{\"ok\":true,\"state\":\"none\"}"; break;
                // ---------- licence and trial: always refuse ----------
                case "/license": reply = "{\"ok\":true,\"key\":null}"; break;
                case "/trial/request-otp":
                    if (Field(body, "email") == "") reply = Error(400, "Enter your email.", ref status);
                    else { Send(Field(body, "email"), "trial"); reply = "{\"ok\":true}"; }
                    break;
                case "/trial/verify":
                    reply = CodeMatches(Field(body, "email"), "trial", Field(body, "otp"))
                        ? Error(403, "No trial grant can be signed here.", ref status) : Error(400, "Wrong or expired code.", ref status);
                    break;
                case "/addin/bundle": reply = Error(403, "This computer holds no licence.", ref status); break;
                // ---------- from the data folder ----------
                case "/bravilio/revoked.json": reply = ReadData("revoked.json") ?? "{\"revoked\":[]}"; break;
                case "/version": reply = ReadData("version.json") ?? Error(404, "No version published.", ref status); break;
                case "/whereami": reply = ReadData("whereami.json") ?? "{}"; break;
                case "/templates/shared":
                    string account = ctx.Request.QueryString["account"] ?? "";
                    reply = "{\"shares\":[" + string.Join(",", Rows("shares.txt")
                        .Where(s => s.Length >= 5 && s[0].Equals(account, StringComparison.OrdinalIgnoreCase))
                        .Select(s => "{\"shareId\":" + J(s[1]) + ",\"name\":" + J(s[2]) + ",\"sharedBy\":" + J(s[3]) + ",\"status\":" + J(s[4]) + "}")) + "]}";
                    break;
                case "/poll":
                    Append("heartbeats.txt", Now() + "|" + ctx.Request.QueryString["account"] + "|" + ctx.Request.QueryString["fp"]);
                    reply = "{\"ok\":true,\"located\":false}";
                    break;
                // The internet test reads the Date header of the root address.
                case "/": reply = "{\"ok\":true}"; break;
                default: reply = Error(404, "Not found.", ref status); break;
            }
            Reply(ctx, status, reply);
        }

        private static void Reply(HttpListenerContext ctx, int status, string json)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["Date"] = DateTime.UtcNow.ToString("r");
            byte[] b = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentLength64 = b.Length;
            if (ctx.Request.HttpMethod != "HEAD") ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        private static string Error(int code, string text, ref int status)
        {
            status = code;
            return "{\"ok\":false,\"error\":" + J(text) + "}";
        }

        // ---------- sign-in ----------
        private string Signup(string body, ref int status)
        {
            string email = Clean(Field(body, "email")), pw = Field(body, "password");
            if (email.IndexOf('@') < 1) return Error(400, "Enter a valid email.", ref status);
            if (pw.Length < 8) return Error(400, "Password must be at least 8 characters.", ref status);
            if (FindUser(email) != null) return Error(409, "An account with this email already exists.", ref status);
            string[] u = { "cust_" + Guid.NewGuid().ToString("N").Substring(0, 14), email, Clean(pw), Clean(Field(body, "name")), Clean(Field(body, "phone")), "0" };
            SaveUser(u);
            return LoggedIn(u);
        }

        private string Login(string body, ref int status)
        {
            string[] u = FindUser(Field(body, "email"));
            if (u == null || u[2] != Clean(Field(body, "password"))) return Error(401, "Wrong email or password.", ref status);
            if (u[5] == "1")
            {
                string code = Field(body, "code");
                // A two-factor account answers needs2fa, and writes a code, until that code comes back.
                if (code == "") { Send(u[1], "2fa"); return "{\"ok\":false,\"needs2fa\":true}"; }
                if (!CodeMatches(u[1], "2fa", code)) return Error(401, "Wrong or expired code.", ref status);
            }
            return LoggedIn(u);
        }

        private string Reset(string body, ref int status)
        {
            string[] u = FindUser(Field(body, "email"));
            if (u == null || !CodeMatches(u[1], "login", Field(body, "code"))) return Error(401, "Wrong or expired code.", ref status);
            if (Field(body, "newPassword").Length < 8) return Error(400, "Password must be at least 8 characters.", ref status);
            u[2] = Clean(Field(body, "newPassword"));
            SaveUser(u);
            return LoggedIn(u);
        }

        private string ChangePassword(string[] u, string body, ref int status)
        {
            if (u == null) return Error(401, "Log in first.", ref status);
            if (u[2] != Clean(Field(body, "currentPassword"))) return Error(400, "Your current password is wrong.", ref status);
            if (Field(body, "newPassword").Length < 8) return Error(400, "Password must be at least 8 characters.", ref status);
            u[2] = Clean(Field(body, "newPassword"));
            SaveUser(u);
            return "{\"ok\":true}";
        }

        private string LoggedIn(string[] u)
        {
            string token = Guid.NewGuid().ToString("N");
            Append("sessions.txt", token + "|" + u[1]);
            return "{\"ok\":true,\"token\":" + J(token) + ",\"user\":" + UserJson(u) + "}";
        }

        private static string UserJson(string[] u)
        {
            return "{\"id\":" + J(u[0]) + ",\"email\":" + J(u[1]) + ",\"name\":" + J(u[3]) + ",\"phone\":" + J(u[4]) + "}";
        }

        private string[] SessionUser(string auth)
        {
            if (auth == null || !auth.StartsWith("Bearer ")) return null;
            string[] s = Rows("sessions.txt").LastOrDefault(r => r.Length >= 2 && r[0] == auth.Substring(7));
            return s == null ? null : FindUser(s[1]);
        }

        private string[] FindUser(string email)
        {
            return Rows("users.txt").FirstOrDefault(u => u.Length >= 6 && u[1].Equals((email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private void SaveUser(string[] u)
        {
            string f = Path.Combine(_data, "users.txt");
            List<string> lines = (File.Exists(f) ? File.ReadAllLines(f) : new string[0]).Where(l => l.Split('|')[0] != u[0]).ToList();
            lines.Add(string.Join("|", u));
            File.WriteAllLines(f, lines);
        }

        /// <summary>"Emails" a fresh 6-digit code by writing it to the outbox.</summary>
        private void Send(string email, string purpose)
        {
            int code;
            lock (Rng) code = Rng.Next(0, 1000000);
            Append("outbox.txt", Now() + "|" + email.Trim() + "|" + purpose + "|" + code.ToString("000000"));
        }

        /// <summary>The newest code written for this email and purpose is the one that counts.</summary>
        private bool CodeMatches(string email, string purpose, string code)
        {
            string[] last = Rows("outbox.txt").LastOrDefault(r => r.Length >= 4 && r[2] == purpose
                && r[1].Equals((email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            return last != null && code != "" && last[3] == code.Trim();
        }

        // ---------- plain text files ----------
        private IEnumerable<string> Lines(string name)
        {
            string f = Path.Combine(_data, name);
            return File.Exists(f) ? File.ReadAllLines(f).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")) : new string[0];
        }

        private IEnumerable<string[]> Rows(string name) { return Lines(name).Select(l => l.Split('|').Select(p => p.Trim()).ToArray()); }

        private string ReadData(string name)
        {
            string f = Path.Combine(_data, name);
            return File.Exists(f) ? File.ReadAllText(f) : null;
        }

        private void Append(string name, string line) { File.AppendAllText(Path.Combine(_data, name), line + "\n"); }

        private static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"); }

        /// <summary>A value stored in a "|" file keeps to one field on one line.</summary>
        private static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim(); }

        /// <summary>A string field of a flat JSON body, unescaped; "" when missing.</summary>
        private static string Field(string body, string name)
        {
            Match m = Regex.Match(body ?? "", "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Replace(m.Groups[1].Value, "\\\\(.)", "$1") : "";
        }

        private static string J(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }
}
