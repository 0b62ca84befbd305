/*
 * Sends the two trial-signup calls to the server as small JSON POSTs and turns every outcome into
 * either a result or a user-facing error string. RequestOtp and Verify both build their bodies
 * with JsonStr, send them through PostJson, and read the reply with regex matches instead of a
 * JSON parser. A WebException goes through HttpError, which still reads the server's error body
 * when one came back. Neither public method throws: every failure ends up in the out error. Verify
 * submits the code that an earlier RequestOtp caused the server to email.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BraviLio.Licensing
{
    /// <summary>
    /// NumProof — Free Trial client (Control Panel).
    /// Email -> OTP, then OTP + machine fingerprint -> a signed trial grant.
    /// Deliberately blocking with short timeouts: this runs from a UI button
    /// click, where a few seconds of a spinner is acceptable, and what it must
    /// never do is hang forever on a dead network.
    /// </summary>
    public static class TrialClient
    {
        /// <summary>
        /// Resolved through ServerAddress.Of on every access, so whatever that helper returns at
        /// call time decides where both requests go.
        /// </summary>
        public static string BaseUrl { get { return ServerAddress.Of("https://trial-worker.example"); } }

        /// <summary>Ask the server to email a code to this email.</summary>
        public static bool RequestOtp(string email, out string error)
        {
            // Cleared first so that a true return always leaves error null.
            error = null;
            try
            {
                string body = PostJson("/trial/request-otp",
                    "{\"email\":" + JsonStr(email) + "}");
                if (body == null) { error = "No response from server."; return false; }
                // Success means the quoted key ok appears anywhere in the body; its value is never
                // read.
                if (body.Contains("\"ok\"")) return true;
                // The server's own error text is preferred, e.g. a body {"error":"Too many
                // requests"} yields Too many requests; only when no error field is found is the
                // generic message used.
                error = ExtractError(body) ?? "Could not send the code.";
                return false;
            }
            catch (WebException wex) { error = HttpError(wex); return false; }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Exchange email + OTP + this machine's fingerprint for a grant string.</summary>
        public static string Verify(string email, string otp, string fpHash, out string error)
        {
            error = null;
            try
            {
                string body = "{\"email\":" + JsonStr(email) +
                              ",\"otp\":" + JsonStr(otp) +
                              ",\"fp\":" + JsonStr(fpHash) + "}";
                string resp = PostJson("/trial/verify", body);
                if (resp == null) { error = "No response from server."; return null; }

                // The capture runs from the opening quote to the next double quote. The grant is
                // returned untrimmed and unverified; checking its signature is left to the caller.
                Match m = Regex.Match(resp, "\"grant\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;

                error = ExtractError(resp) ?? "Unexpected server response.";
                return null;
            }
            catch (WebException wex) { error = HttpError(wex); return null; }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        private static string PostJson(string path, string json)
        {
            // Returns the whole body of a successful reply. For an error status, GetResponse
            // throws a WebException, which both callers route to HttpError. The 8-second Timeout
            // bounds getting the request stream and the response, so a dead network fails instead
            // of hanging.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            req.Method      = "POST";
            req.ContentType = "application/json";
            req.Timeout     = 8000;                       // connection + request
            req.Proxy       = WebRequest.DefaultWebProxy; // honour corporate proxies

            // The body is written as UTF-8, and the using block closes the request stream before
            // GetResponse is called, as HttpWebRequest requires.
            byte[] data = Encoding.UTF8.GetBytes(json);
            using (Stream s = req.GetRequestStream())
                s.Write(data, 0, data.Length);

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// An HTTP error reply contributes its error field, or text such as Server error 429. built
        /// from the status code. No response at all (DNS failure, timeout, refused connection), or
        /// any failure while reading the reply, gives the connectivity message.
        /// </summary>
        private static string HttpError(WebException wex)
        {
            try
            {
                HttpWebResponse r = wex.Response as HttpWebResponse;
                if (r != null)
                {
                    using (StreamReader sr = new StreamReader(r.GetResponseStream()))
                        return ExtractError(sr.ReadToEnd()) ?? ("Server error " + (int)r.StatusCode + ".");
                }
            }
            catch { }
            return "Could not reach the server. Check your internet connection.";
        }

        private static string ExtractError(string json)
        {
            // A null input is matched as empty, so the result is null. The captured message runs
            // up to the next double quote.
            Match m = Regex.Match(json ?? "", "\"error\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static string JsonStr(string s)
        {
            // Backslashes are escaped before quotes so the backslash added in front of a quote is
            // not doubled again; null becomes an empty JSON string. For example, a"b becomes
            // "a\"b".
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
