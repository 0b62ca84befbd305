/*
 * Client for the account endpoints: signup, login with an optional second-factor code, emailed
 * codes, password reset and change, profile update and fetching the current account. Every call
 * goes through Post or Get, which send a hand-built JSON body with a timeout and the default
 * proxy, then hand the reply to Parse. Parse pulls fields out with regular expressions rather than
 * a JSON parser. The session token lives in a text file under roaming application data. Signup,
 * Login, VerifyCode and ResetPassword store a returned token on success, and ChangePassword,
 * UpdateProfile and Me send it as a bearer header. Network and HTTP failures come back as an Error
 * message, not as exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace BraviLio.Licensing {
    /// <summary>
    /// Fields stay null when the reply lacks them; Needs2fa is set when the server answers needs2fa
    /// true, and Login accepts a code argument for the follow-up call.
    /// </summary>
    public class AuthResult
    {
        public bool Ok;
        public bool Needs2fa;
        public string Error;
        public string Token;
        public string AccountId;
        public string Email;
        public string Name;
        public string Phone;
    }

    public static class AuthClient
    {
        static string Base { get { return ServerAddress.Of("https://trial-api.example"); } }
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraviLio"); } }
        static string SessionPath { get { return Path.Combine(Dir, "session.dat"); } }

        /// <summary>
        /// Read from disk on every access, so a Logout or Save takes effect at once; any read
        /// failure yields null, which makes IsLoggedIn false.
        /// </summary>
        public static string Token { get { try { return File.Exists(SessionPath) ? File.ReadAllText(SessionPath).Trim() : null; } catch { return null; } } }
        public static bool IsLoggedIn { get { return !string.IsNullOrEmpty(Token); } }

        /// <summary>
        /// A null token is stored as an empty file, which reads back as not logged in; write
        /// failures are swallowed.
        /// </summary>
        static void Save(string t) { try { Directory.CreateDirectory(Dir); File.WriteAllText(SessionPath, (t ?? "").Trim()); } catch { } }
        public static void Logout() { try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { } }

        // ---------------- public calls ----------------

        public static AuthResult Signup(string email, string password, string name, string phone)
        {
            return Post("/auth/signup", "{\"email\":" + JsonStr(email) + ",\"password\":" + JsonStr(password) + ",\"name\":" + JsonStr(name) + ",\"phone\":" + JsonStr(phone) + "}", true);
        }

        public static AuthResult Login(string email, string password, string code = null)
        {
            string body = "{\"email\":" + JsonStr(email) + ",\"password\":" + JsonStr(password) + (string.IsNullOrEmpty(code) ? "" : ",\"code\":" + JsonStr(code)) + "}";
            return Post("/auth/login", body, true);
        }

        public static AuthResult VerifyCode(string email, string code)
        {
            return Post("/auth/verify-code", "{\"email\":" + JsonStr(email) + ",\"code\":" + JsonStr(code) + "}", true);
        }

        public static bool RequestCode(string email, out string message)
        {
            // saveToken is false here because this call only triggers an email and returns no
            // session.
            AuthResult r = Post("/auth/request-code", "{\"email\":" + JsonStr(email) + "}", false);
            message = r.Ok ? "We've emailed you a 6-digit code." : (r.Error ?? "Could not send the code.");
            return r.Ok;
        }

        public static AuthResult ResetPassword(string email, string code, string newPassword)
        {
            return Post("/auth/reset-password", "{\"email\":" + JsonStr(email) + ",\"code\":" + JsonStr(code) + ",\"newPassword\":" + JsonStr(newPassword) + "}", true);
        }

        public static bool ChangePassword(string current, string newPassword, out string message)
        {
            // The trailing true makes Post attach the stored token as a bearer header.
            AuthResult r = Post("/auth/change-password", "{\"currentPassword\":" + JsonStr(current) + ",\"newPassword\":" + JsonStr(newPassword) + "}", false, true);
            message = r.Ok ? "Password changed." : (r.Error ?? "Could not change password.");
            return r.Ok;
        }

        public static AuthResult UpdateProfile(string name, string phone)
        {
            return Post("/auth/update", "{\"name\":" + JsonStr(name) + ",\"phone\":" + JsonStr(phone) + "}", false, true);
        }

        public static AuthResult Me() { return Get("/auth/me"); }

        // ---------------- transport ----------------

        static AuthResult Post(string path, string body, bool saveToken, bool authed = false)
        {
            AuthResult res = new AuthResult();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base + path);
                req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 12000;
                req.Proxy = WebRequest.DefaultWebProxy;
                // With no stored token the request goes out unauthenticated, and the server's
                // error text is what the caller sees.
                if (authed) { string t = Token; if (!string.IsNullOrEmpty(t)) req.Headers["Authorization"] = "Bearer " + t; }
                using (StreamWriter w = new StreamWriter(req.GetRequestStream())) { w.Write(body); }
                // GetResponse throws WebException for non-success status codes, so error bodies
                // are read by ReadError rather than Parse.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream())) { Parse(r.ReadToEnd(), res, saveToken); }
            }
            catch (WebException we) { ReadError(we, res); }
            catch (Exception) { res.Error = "Couldn't reach BelreTro. Check your internet connection."; }
            return res;
        }

        static AuthResult Get(string path)
        {
            AuthResult res = new AuthResult();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base + path);
                req.Method = "GET"; req.Timeout = 10000;
                req.Proxy = WebRequest.DefaultWebProxy;
                string t = Token; if (!string.IsNullOrEmpty(t)) req.Headers["Authorization"] = "Bearer " + t;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream())) { Parse(r.ReadToEnd(), res, false); }
            }
            catch (WebException we) { ReadError(we, res); }
            catch (Exception) { res.Error = "Couldn't reach BelreTro. Check your internet connection."; }
            return res;
        }

        static void Parse(string body, AuthResult res, bool saveToken)
        {
            // Only a literal true, with any whitespace around the colon, counts; false, null or a
            // missing field all leave Ok false.
            res.Ok = Regex.IsMatch(body, "\"ok\"\\s*:\\s*true");
            res.Needs2fa = Regex.IsMatch(body, "\"needs2fa\"\\s*:\\s*true");
            res.Token = Str(body, "token");
            // AccountId is taken only from an "id" string that starts with cust_; other id values
            // are ignored.
            res.AccountId = Capture(body, "\"id\"\\s*:\\s*\"(cust_[^\"]*)\"");
            res.Email = Str(body, "email");
            res.Name = Str(body, "name");
            res.Phone = Str(body, "phone");
            // Error is filled only on failure, with a generic fallback when the body has no error
            // string.
            if (!res.Ok) res.Error = Str(body, "error") ?? "Something went wrong.";
            // The token is persisted only when the caller asked for it, the reply was ok and a
            // non-empty token came back.
            if (saveToken && res.Ok && !string.IsNullOrEmpty(res.Token)) Save(res.Token);
        }

        static void ReadError(WebException we, AuthResult res)
        {
            // For connection failures we.Response is null, so the catch supplies the connectivity
            // message instead.
            try { using (StreamReader r = new StreamReader(we.Response.GetResponseStream())) { res.Error = Str(r.ReadToEnd(), "error") ?? "Request failed."; } }
            catch { res.Error = "Couldn't reach BelreTro. Check your internet connection."; }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; in the other order the backslash
        /// added for a quote would itself be doubled. Example: a"b becomes "a\"b". Null becomes "".
        /// </summary>
        static string JsonStr(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
        /// <summary>
        /// Captures the first "name":"value" pair anywhere in the body, up to the next double
        /// quote; returns null when the field is absent or holds a non-string value.
        /// </summary>
        static string Str(string body, string f) { Match m = Regex.Match(body, "\"" + f + "\"\\s*:\\s*\"([^\"]*)\""); return m.Success ? m.Groups[1].Value : null; }
        static string Capture(string body, string pat) { Match m = Regex.Match(body, pat); return m.Success ? m.Groups[1].Value : null; }
    }
}
