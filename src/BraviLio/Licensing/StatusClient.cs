/*
 * Talks to the licensing server over HTTP for the Control Panel: it reads account overview and
 * per-account status, activates or releases this machine, manages seats, subscription and add-ons,
 * and lists shares still pending for this machine's account. Each call builds its own
 * HttpWebRequest against an address passed through ServerAddress.Of, adds the bearer token from
 * AuthClient.Token where the endpoint needs login, and usually sends MachineFingerprint.Compute()
 * so the server can tell machines apart. Responses are not deserialized; the private Str and Int
 * helpers and inline regexes pull single fields out of the raw JSON text into plain result
 * classes. Request failures are caught inside each method and end as Ok=false, a false return,
 * null or an empty list, with a user-facing message where the method has one. A successful
 * Activate or Claim hands the returned account and key to LicenseManager, and a confirmed
 * ReleaseAccount clears the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace BraviLio.Licensing
{
	/// <summary>
	/// The logged-in account's overview: status, seat usage, admin and every seat —
	/// Ok stays false when logged out, so callers have one shape either way.
	/// </summary>
	public class AccountOverview
	{
		/// <summary>
		/// False until a logged-in overview request and its parse both complete; a logged-out or
		/// failed call returns the object with defaults, so callers check this before trusting any
		/// field.
		/// </summary>
		public bool Ok;
		/// <summary>
		/// Stays "none" when the response has no string "state" field.
		/// </summary>
		public string State = "none";
		public string Plan;
		/// <summary>
		/// Read from "perSeatAmount"; RupeesPerSeat divides it by 100, so it is held in hundredths
		/// of a rupee, with 0 meaning not known yet.
		/// </summary>
		public int PerSeatAmount;
		public string NextCharge;
		public string TrialEnd;
		public int DaysLeft;
		public string SubscriptionId;
		public int SeatsTotal;
		public int SeatsBound;
		public int SeatsFree;
		public string AdminEmail;
		public string AdminName;
		public string AdminPhone;
		public string AdminLocation;
		/// <summary>
		/// Never null; ParseOverview appends one entry per object found in the "seats" array, so it
		/// stays empty when that array is missing.
		/// </summary>
		public readonly List<SeatInfo> Seats = new List<SeatInfo>();
		/// <summary>
		/// Null unless the response carries a "thisMachine" object; when set, its BoundHere is
		/// forced true.
		/// </summary>
		public SeatInfo ThisMachine;
		/// <summary>Add-on state: "none", "web" (or legacy "anywhere") or "fs".</summary>
		public string Addon = "none";
		/// <summary>Add-on switch owed for the current cycle.</summary>
		public string PendingAddon;
		/// <summary>True for accounts flagged as developer accounts.</summary>
		public bool Developer;
		// Comma-separated add-on list contains the given add-on id.
		private static bool Has(string list, string a)
		{
			// Lowercases the whole list and splits on commas, then needs an exact element match:
			// "Web,FS" contains "fs", while a list "website" does not contain "web".
			return !string.IsNullOrEmpty(list)
				&& Array.IndexOf(list.ToLowerInvariant().Split(','), a) >= 0;
		}
		/// <summary>Web add-on on — also covered by the legacy /anywhere value.</summary>
		public bool WebAddon
		{
			get { return Has(Addon, "web") || Has(Addon, "anywhere"); }
		}
		/// <summary>
		/// Same test on the switch owed for the current cycle, so a pending legacy "anywhere" also
		/// counts as a pending web add-on.
		/// </summary>
		public bool WebAddonPending
		{
			get { return Has(PendingAddon, "web") || Has(PendingAddon, "anywhere"); }
		}
		public bool FsAddon
		{
			get { return Has(Addon, "fs"); }
		}
		public bool FsAddonPending
		{
			get { return Has(PendingAddon, "fs"); }
		}
		/// <summary>Active or in trial — the two states with a bill being paid.</summary>
		public bool HasSubscription
		{
			// Any other State, including the default "none", counts as no subscription.
			get { return State == "trial" || State == "active"; }
		}
		public string RupeesPerSeat
		{
			get
			{
				// Zero or negative means the server has not sent a price yet, so the fixed
				// fallback label is shown instead.
				if (PerSeatAmount <= 0) return "₹499";
				// Integer division drops the remainder: 49900 gives "₹499", and 49950 also gives
				// "₹499".
				return "₹" + (PerSeatAmount / 100).ToString();
			}
		}
	}

	/// <summary>
	/// One seat as parsed from an overview response; each string field is null when its key is
	/// absent from that seat's object.
	/// </summary>
	public class SeatInfo
	{
		public string Id;
		public string Status;
		public string InviteEmail;
		public string Location;
		public string LastSeen;     // raw server value
		/// <summary>
		/// Set from a literal "boundHere": true inside the seat's own object; any other value or
		/// absence gives false.
		/// </summary>
		public bool BoundHere;
	}

	/// <summary>
	/// Licence status of one account as seen from this machine.
	/// </summary>
	public class StatusInfo
	{
		/// <summary>
		/// Set true only after the status request returns and every field is read; an empty account
		/// or any exception leaves it false.
		/// </summary>
		public bool Ok;
		public string State = "none";
		public string Plan;
		public int PerSeatAmount;   // paise per seat (0 = unknown yet)
		public string NextCharge;
		public string TrialEnd;
		public int DaysLeft;
		public int SeatsTotal;
		public int SeatsBound;
		public bool BoundHere;
		public bool HasSubscription
		{
			get { return State == "trial" || State == "active"; }
		}
		public string RupeesPerSeat
		{
			get
			{
				if (PerSeatAmount <= 0) return "₹499";
				// Same whole-rupee rounding as AccountOverview: 25000 gives "₹250".
				return "₹" + (PerSeatAmount / 100).ToString();
			}
		}
	}

	/// <summary>
	/// Holds no state; each method builds its own request, and those that need login fail early
	/// with "Log in first." when no token is present.
	/// </summary>
	public static class StatusClient
	{
		/// <summary>Public site; the checkout lives under it (/subscribe).</summary>
		public static string SiteUrl { get { return ServerAddress.Of("https://shop.example"); } }
		/// <summary>The checkout page for the given account.</summary>
		public static string SubscribeUrl(string account)
		{
			// A null account becomes an empty query value; EscapeDataString percent-encodes
			// spaces, ampersands and the like so the account cannot break the query string.
			return SiteUrl + "/subscribe?account=" + Uri.EscapeDataString(account ?? "");
		}

		private static string Base
		{
			get { return ServerAddress.Of("https://api.example"); }
		}

		public static AccountOverview Overview()
		{
			var o = new AccountOverview();
			string token = AuthClient.Token;
			// Logged out: return the defaults, with Ok false, without touching the network.
			if (string.IsNullOrEmpty(token)) return o;
			try
			{
				string fp = MachineFingerprint.Compute();
				var req = (HttpWebRequest)WebRequest.Create(Base + "/account/overview?fp=" + Uri.EscapeDataString(fp));
				req.Timeout = 10000;
				req.Proxy = WebRequest.DefaultWebProxy;
				req.Headers["Authorization"] = "Bearer " + token;
				string body;
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new StreamReader(resp.GetResponseStream()))
					body = sr.ReadToEnd();
				ParseOverview(body, o);
				// Reached only if the request and ParseOverview both finished; an exception skips
				// it, leaving Ok false even if some fields were already filled.
				o.Ok = true;
			}
			catch { }
			return o;
		}

		/// <summary>Parse the overview body into <paramref name="o"/> (tolerant regex, same shape as the rest of this class).</summary>
		private static void ParseOverview(string body, AccountOverview o)
		{
			// Str takes the first matching key anywhere in the body, so a same-named key in a
			// nested object placed earlier in the body would be read instead of the top-level one.
			o.State = Str(body, "state") ?? "none";
			o.Plan = Str(body, "plan");
			o.NextCharge = Str(body, "nextCharge");
			o.TrialEnd = Str(body, "trialEnd");
			o.DaysLeft = Int(body, "daysLeft");
			o.PerSeatAmount = Int(body, "perSeatAmount");
			o.SubscriptionId = Str(body, "subscriptionId");
			o.Addon = Str(body, "addon") ?? "none";
			o.PendingAddon = Str(body, "pendingAddon");
			// Only a literal true counts; false, a quoted "true" or absence all leave Developer
			// false.
			o.Developer = Regex.IsMatch(body, "\"developer\"\\s*:\\s*true");
			// The capture stops at the first closing brace, so only flat fields of the admin
			// object are read, and the Str calls below search just that slice so a "name" or
			// "location" elsewhere cannot leak in.
			Match adminM = Regex.Match(body, "\"admin\"\\s*:\\s*(\\{[^}]*\\})");
			if (adminM.Success)
			{
				string ab = adminM.Groups[1].Value;
				o.AdminEmail = Str(ab, "email");
				o.AdminName = Str(ab, "name");
				o.AdminPhone = Str(ab, "phone");
				o.AdminLocation = Str(ab, "location");
			}
			Match scM = Regex.Match(body, "\"seatCount\"\\s*:\\s*(\\{[^}]*\\})");
			if (scM.Success)
			{
				string sb = scM.Groups[1].Value;
				o.SeatsTotal = Int(sb, "total");
				o.SeatsBound = Int(sb, "bound");
				o.SeatsFree = Int(sb, "free");
			}
			// Lazy match up to the first ']' after "seats"; inside it each flat {...} block
			// becomes one SeatInfo, kept in server order.
			Match seatsM = Regex.Match(body, "\"seats\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
			if (seatsM.Success)
			{
				foreach (Match em in Regex.Matches(seatsM.Groups[1].Value, "\\{[^}]*\\}"))
				{
					string s = em.Value;
					o.Seats.Add(new SeatInfo {
						Id = Str(s, "id"),
						Status = Str(s, "status"),
						InviteEmail = Str(s, "inviteEmail"),
						Location = Str(s, "location"),
						LastSeen = Str(s, "lastSeen"),
						BoundHere = Regex.IsMatch(s, "\"boundHere\"\\s*:\\s*true"),
					});
				}
			}
			// thisMachine is read separately from the seats list; its BoundHere is set true
			// without checking the body, and InviteEmail stays null.
			Match tmM = Regex.Match(body, "\"thisMachine\"\\s*:\\s*(\\{[^}]*\\})");
			if (tmM.Success)
			{
				string t = tmM.Groups[1].Value;
				o.ThisMachine = new SeatInfo {
					Id = Str(t, "id"), Status = Str(t, "status"),
					Location = Str(t, "location"), LastSeen = Str(t, "lastSeen"), BoundHere = true,
				};
			}
		}

		/// <summary>Bind THIS machine to the logged-in account's seat: the worker
		/// assigns the seat, returns the account + activation key, and they're
		/// persisted exactly as /seat/claim does — the license activates.</summary>
		public static bool Activate(out string message, out string expiry)
		{
			// Out parameters get defaults first so every return path leaves them assigned; expiry
			// stays null unless the response carries one.
			message = ""; expiry = null;
			string token = AuthClient.Token;
			if (string.IsNullOrEmpty(token)) { message = "Log in first."; return false; }
			try
			{
				string fp = MachineFingerprint.Compute();
				var req = (HttpWebRequest)WebRequest.Create(Base + "/account/activate");
				req.Method = "POST";
				req.ContentType = "application/json";
				req.Timeout = 12000;
				req.Proxy = WebRequest.DefaultWebProxy;
				req.Headers["Authorization"] = "Bearer " + token;
				using (var sw = new StreamWriter(req.GetRequestStream()))
					sw.Write("{\"fp\":\"" + fp + "\"}");
				string body;
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new StreamReader(resp.GetResponseStream()))
					body = sr.ReadToEnd();
				// Success needs both account and key as non-empty strings; expiry is still passed
				// back when activation fails.
				string account = Str(body, "account");
				string key = Str(body, "key");
				expiry = Str(body, "expiry");
				if (!string.IsNullOrEmpty(account) && !string.IsNullOrEmpty(key))
				{
					// Account and key are persisted only together; if either is missing nothing is
					// written and the call reports failure.
					LicenseManager.SetMachineAccount(account);
					LicenseManager.SaveKey(key);
					message = "Activated on this computer.";
					return true;
				}
				message = "Could not activate."; return false;
			}
			catch (WebException we) { message = ErrMsg(we); return false; }
			catch { message = "Network error. Check your connection and try again."; return false; }
		}

		public static bool ReleaseAccount(out string message)
		{
			message = "";
			string token = AuthClient.Token;
			if (string.IsNullOrEmpty(token)) { message = "Log in first."; return false; }
			try
			{
				string fp = MachineFingerprint.Compute();
				var req = (HttpWebRequest)WebRequest.Create(Base + "/account/release");
				req.Method = "POST";
				req.ContentType = "application/json";
				req.Timeout = 10000;
				req.Proxy = WebRequest.DefaultWebProxy;
				req.Headers["Authorization"] = "Bearer " + token;
				using (var sw = new StreamWriter(req.GetRequestStream()))
					sw.Write("{\"fp\":\"" + fp + "\"}");
				string body;
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new StreamReader(resp.GetResponseStream()))
					body = sr.ReadToEnd();
				// Success is detected by the exact substring "ok":true with no space after the
				// colon.
				bool ok = body.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
				// The saved key is cleared only when the server confirms; on any failure the local
				// licence is left untouched.
				if (ok) { LicenseManager.ClearKey(); message = "Released from this computer."; }
				return ok;
			}
			catch (WebException we) { message = ErrMsg(we); return false; }
			catch { message = "Network error. Check your connection and try again."; return false; }
		}

		/// <summary>Best-effort city/region/country of this connection, or null.</summary>
		public static string ConnectionLocation()
		{
			try
			{
				// Sent without a token, so this works while logged out.
				var req = (HttpWebRequest)WebRequest.Create(Base + "/whereami");
				req.Timeout = 8000;
				req.Proxy = WebRequest.DefaultWebProxy;
				string body;
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new StreamReader(resp.GetResponseStream()))
					body = sr.ReadToEnd();
				var parts = new List<string>();
				foreach (string f in new[] { "city", "region", "country" })
				{
					string v = Str(body, f);
					if (!string.IsNullOrEmpty(v)) parts.Add(v);
				}
				// Missing parts are skipped: city "A", no region and country "C" give "A, C"; with
				// none present the result is null rather than an empty string.
				return parts.Count > 0 ? string.Join(", ", parts) : null;
			}
			catch { return null; }
		}

		/// <summary>
		/// Reads the body of a failed HTTP call and returns its "error" string; a WebException with
		/// no response, such as a timeout, throws inside the try and falls back to the network
		/// message.
		/// </summary>
		private static string ErrMsg(WebException we)
		{
			try
			{
				using (var sr = new StreamReader(we.Response.GetResponseStream()))
				{
					Match em = Regex.Match(sr.ReadToEnd(), "\"error\"\\s*:\\s*\"([^\"]*)\"");
					return em.Success ? em.Groups[1].Value : "Request failed.";
				}
			}
			catch { return "Network error. Check your connection and try again."; }
		}
		/// <summary>
		/// Escapes backslashes before quotes so the backslashes added for quotes are not doubled
		/// again: a"b\c becomes a\"b\\c, ready to sit inside a JSON string literal.
		/// </summary>
		private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }
		/// <summary>Auth'd POST returning the raw body + ok flag + error message.</summary>
		private static string PostAuthRaw(string path, string body, out bool ok, out string error)
		{
			// ok ends false unless the body contains "ok":true; the body is still returned then,
			// with error left empty, so callers supply their own fallback message.
			ok = false; error = "";
			string token = AuthClient.Token;
			if (string.IsNullOrEmpty(token)) { error = "Log in first."; return null; }
			try
			{
				var req = (HttpWebRequest)WebRequest.Create(Base + path);
				req.Method = "POST";
				req.ContentType = "application/json";
				req.Timeout = 12000;
				req.Proxy = WebRequest.DefaultWebProxy;
				req.Headers["Authorization"] = "Bearer " + token;
				using (var sw = new StreamWriter(req.GetRequestStream())) sw.Write(body);
				string txt;
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new StreamReader(resp.GetResponseStream()))
					txt = sr.ReadToEnd();
				ok = txt.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
				return txt;
			}
			catch (WebException we) { error = ErrMsg(we); return null; }
			catch { error = "Network error. Check your connection and try again."; return null; }
		}

		/// <summary>Create a seat for the given email.</summary>
		public static bool Assign(string email, out string code, out string password, out string message)
		{
			code = null; password = null;
			// message is filled from PostAuthRaw's error and replaced with the success text only
			// when ok is true.
			bool ok; string body = PostAuthRaw("/account/seat/assign", "{\"email\":\"" + Esc(email) + "\"}", out ok, out message);
			if (ok && body != null)
			{
				code = Str(body, "code"); password = Str(body, "password");
				message = "Seat created."; return true;
			}
			if (string.IsNullOrEmpty(message)) message = "Could not create the seat.";
			return false;
		}
		public static bool SeatRelease(string code, out string message)
		{
			bool ok; PostAuthRaw("/account/seat/release", "{\"code\":\"" + Esc(code) + "\"}", out ok, out message);
			// The return is a separate statement, not part of the if; on failure message is
			// whatever PostAuthRaw set, which can be empty.
			if (ok) message = "Seat released."; return ok;
		}
		public static bool SeatRemove(string code, out string message)
		{
			bool ok; PostAuthRaw("/account/seat/remove", "{\"code\":\"" + Esc(code) + "\"}", out ok, out message);
			if (ok) message = "Seat removed."; return ok;
		}
		public static bool SeatTransfer(string code, string email, out string newPassword, out string message)
		{
			newPassword = null;
			bool ok; string body = PostAuthRaw("/account/seat/transfer",
				"{\"code\":\"" + Esc(code) + "\",\"email\":\"" + Esc(email) + "\"}", out ok, out message);
			// The new password is read only on success; otherwise it stays null.
			if (ok && body != null) { newPassword = Str(body, "password"); message = "Seat transferred."; return true; }
			if (string.IsNullOrEmpty(message)) message = "Could not transfer the seat.";
			return false;
		}

		/// <summary>Change the seat count; the result carries any payment or
		/// proration details the server returns.</summary>
		public static SeatChangeResult ChangeSeats(int newQuantity)
		{
			var r = new SeatChangeResult { NewQuantity = newQuantity };
			string body; bool ok; string err;
			// newQuantity is written as a bare JSON number, with no quotes.
			body = PostAuthRaw("/seat/change", "{\"newQuantity\":" + newQuantity + "}", out ok, out err);
			r.Ok = ok; r.Error = err;
			if (ok && body != null)
			{
				r.ReplacementAuthUrl = Str(body, "replacementAuthUrl");
				r.ProrationUrl = Str(body, "prorationUrl");
				r.ProrationAmount = Int(body, "prorationAmount");
				// Overwrites the requested quantity with the server's value; if the response lacks
				// "newQuantity", Int returns 0.
				r.NewQuantity = Int(body, "newQuantity");
				r.PreviousQuantity = Int(body, "previousQuantity");
				r.Added = Int(body, "added");
				// Int reads only digits that fit an int; a longer number fails TryParse and yields
				// 0.
				r.EffectiveAt = Int(body, "effectiveAt");
				r.Applied = Regex.IsMatch(body, "\"applied\"\\s*:\\s*true");
			}
			else if (string.IsNullOrEmpty(r.Error)) r.Error = "Could not change seats.";
			return r;
		}

		/// <summary>Toggle one add-on on or off.</summary>
		public static SeatChangeResult ChangeFeature(string feature, bool enabled)
		{
			// The requested feature id is stored in Addon first so a response without "addon"
			// still reports which feature was toggled.
			var r = new SeatChangeResult { IsAddon = true, Addon = feature };
			string body; bool ok; string err;
			// Same endpoint as ChangeAddon, but this sends a feature/enabled pair rather than a
			// target tier.
			body = PostAuthRaw("/subscription/addon",
				"{\"feature\":\"" + Esc(feature) + "\",\"enabled\":" + (enabled ? "true" : "false") + "}",
				out ok, out err);
			r.Ok = ok; r.Error = err;
			if (ok && body != null)
			{
				r.ReplacementAuthUrl = Str(body, "replacementAuthUrl");
				r.ProrationUrl = Str(body, "prorationUrl");
				r.ProrationAmount = Int(body, "prorationAmount");
				r.EffectiveAt = Int(body, "effectiveAt");
				r.Addon = Str(body, "addon") ?? feature;
				r.Removal = Regex.IsMatch(body, "\"removal\"\\s*:\\s*true");
				r.TrialFree = Regex.IsMatch(body, "\"trialFree\"\\s*:\\s*true");
			}
			else if (string.IsNullOrEmpty(r.Error)) r.Error = "Could not change the add-on.";
			return r;
		}

		/// <summary>Set the whole add-on tier at once.</summary>
		public static SeatChangeResult ChangeAddon(string target)
		{
			var r = new SeatChangeResult { IsAddon = true, Addon = target };
			string body; bool ok; string err;
			// Sends the whole target tier; unlike ChangeFeature it also reads whether the change
			// was applied at once.
			body = PostAuthRaw("/subscription/addon", "{\"addon\":\"" + Esc(target) + "\"}", out ok, out err);
			r.Ok = ok; r.Error = err;
			if (ok && body != null)
			{
				r.ReplacementAuthUrl = Str(body, "replacementAuthUrl");
				r.ProrationUrl = Str(body, "prorationUrl");
				r.ProrationAmount = Int(body, "prorationAmount");
				r.EffectiveAt = Int(body, "effectiveAt");
				r.Addon = Str(body, "addon") ?? target;
				r.Removal = Regex.IsMatch(body, "\"removal\"\\s*:\\s*true");
				r.TrialFree = Regex.IsMatch(body, "\"trialFree\"\\s*:\\s*true");
				r.Applied = Regex.IsMatch(body, "\"applied\"\\s*:\\s*true");
			}
			else if (string.IsNullOrEmpty(r.Error)) r.Error = "Could not change the add-on.";
			return r;
		}

		/// <summary>Claim a seat (code + password) and activate THIS machine under
		/// the seat's account — persists the account + key.</summary>
		public static bool Claim(string code, string password, out string message, out string expiry)
		{
			message = ""; expiry = null;
			// Computed before PostAuthRaw checks for a token, so it runs even when the call then
			// fails for lack of a login.
			string fp = MachineFingerprint.Compute();
			// Goes through PostAuthRaw, so a login token is needed as well as the seat code and
			// password.
			bool ok; string body = PostAuthRaw("/seat/claim", "{\"code\":\"" + Esc(code) + "\",\"password\":\"" + Esc(password) + "\",\"fp\":\"" + fp + "\"}", out ok, out message);
			if (ok && body != null)
			{
				string account = Str(body, "account"), key = Str(body, "key");
				expiry = Str(body, "expiry");
				// Same rule as Activate: both account and key must be present before anything is
				// persisted.
				if (!string.IsNullOrEmpty(account) && !string.IsNullOrEmpty(key))
				{
					LicenseManager.SetMachineAccount(account);
					LicenseManager.SaveKey(key);
					message = "Seat activated on this computer."; return true;
				}
			}
			// Covers a rejected request with no server error text and also an ok response missing
			// account or key.
			if (string.IsNullOrEmpty(message)) message = "Could not claim the seat.";
			return false;
		}

		public static StatusInfo Get(string account)
		{
			var s = new StatusInfo();
			// No account: return Ok false without a request.
			if (string.IsNullOrEmpty(account)) return s;
			try
			{
				string fp = MachineFingerprint.Compute();
				// Unauthenticated lookup keyed by account and fingerprint in the query string.
				var req = (HttpWebRequest)WebRequest.Create(Base + "/status?account="
					+ Uri.EscapeDataString(account) + "&fp=" + Uri.EscapeDataString(fp));
				req.Timeout = 8000;
				// credential-free: use the default proxy if any (corporate setups), else direct
				req.Proxy = WebRequest.DefaultWebProxy;
				string body;
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new StreamReader(resp.GetResponseStream()))
					body = sr.ReadToEnd();
				s.State = Str(body, "state") ?? "none";
				s.Plan = Str(body, "plan");
				s.NextCharge = Str(body, "nextCharge");
				s.TrialEnd = Str(body, "trialEnd");
				s.DaysLeft = Int(body, "daysLeft");
				s.PerSeatAmount = Int(body, "perSeatAmount");
				// Takes the first "total" and "bound" keys anywhere in the body, since this
				// response is not sliced into sub-objects the way ParseOverview does.
				s.SeatsTotal = Int(body, "total");
				s.SeatsBound = Int(body, "bound");
				s.BoundHere = Regex.IsMatch(body, "\"boundHere\"\\s*:\\s*true");
				s.Ok = true;
			}
			catch { /* unverified — caller stays quiet */ }
			return s;
		}

		/// <summary>Release this machine's licence so another PC can use it. true = freed.</summary>
		public static bool Release(string account, out string message)
		{
			message = "";
			try
			{
				string fp = MachineFingerprint.Compute();
				var req = (HttpWebRequest)WebRequest.Create(Base + "/release");
				req.Method = "POST";
				req.ContentType = "application/json";
				req.Timeout = 8000;
				req.Proxy = WebRequest.DefaultWebProxy;
				string body = "{\"account\":\"" + account + "\",\"fp\":\"" + fp + "\"}";
				using (var sw = new StreamWriter(req.GetRequestStream()))
					sw.Write(body);
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new StreamReader(resp.GetResponseStream()))
				{
					string txt = sr.ReadToEnd();
					message = "Licence released from this computer.";
					// Returns true only when the body contains "ok":true.
					return txt.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
				}
			}
			catch (WebException we)
			{
				try
				{
					// Same error-body extraction as ErrMsg, with a release-specific fallback when
					// no "error" string is found.
					using (var sr = new StreamReader(we.Response.GetResponseStream()))
					{
						Match em = Regex.Match(sr.ReadToEnd(), "\"error\"\\s*:\\s*\"([^\"]*)\"");
						message = em.Success ? em.Groups[1].Value : "Could not release the licence.";
					}
				}
				catch { message = "Network error. Check your connection and try again."; }
				return false;
			}
			catch { message = "Network error. Check your connection and try again."; return false; }
		}

		/// <summary>
		/// Cancel the subscription so billing stops. Access may continue until the
		/// end of the paid cycle.
		/// </summary>
		public static bool Cancel(string account, out string message)
		{
			message = "";
			try
			{
				string fp = MachineFingerprint.Compute();
				var req = (HttpWebRequest)WebRequest.Create(Base + "/cancel");
				req.Method = "POST";
				req.ContentType = "application/json";
				req.Timeout = 10000;
				req.Proxy = WebRequest.DefaultWebProxy;
				string body = "{\"account\":\"" + account + "\",\"fp\":\"" + fp + "\"}";
				using (var sw = new StreamWriter(req.GetRequestStream()))
					sw.Write(body);
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new StreamReader(resp.GetResponseStream()))
				{
					string txt = sr.ReadToEnd();
					// The wording depends only on whether "cycle_end" appears anywhere in the
					// response text.
					message = txt.IndexOf("cycle_end", StringComparison.Ordinal) >= 0
						? "Subscription cancelled. You keep access until the end of the paid cycle; it won't renew."
						: "Subscription cancelled. No further charges.";
					return txt.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
				}
			}
			catch (WebException we)
			{
				try
				{
					using (var sr = new StreamReader(we.Response.GetResponseStream()))
					{
						Match em = Regex.Match(sr.ReadToEnd(), "\"error\"\\s*:\\s*\"([^\"]*)\"");
						message = em.Success ? em.Groups[1].Value : "Could not cancel the subscription.";
					}
				}
				catch { message = "Network error. Check your connection and try again."; }
				return false;
			}
			catch { message = "Network error. Check your connection and try again."; return false; }
		}

		/// <summary>
		/// Matches the first "field": "value" pair whose value is quoted; the capture ends at the
		/// next double quote, and numbers, booleans or null give null.
		/// </summary>
		private static string Str(string body, string field)
		{
			var m = Regex.Match(body, "\"" + field + "\"\\s*:\\s*\"([^\"]*)\"");
			return m.Success ? m.Groups[1].Value : null;
		}
		private static int Int(string body, string field)
		{
			// Accepts an optional minus and digits after the first matching key; a missing field,
			// a quoted number or a value beyond int range all give 0.
			var m = Regex.Match(body, "\"" + field + "\"\\s*:\\s*(-?\\d+)");
			int v;
			return m.Success && int.TryParse(m.Groups[1].Value, out v) ? v : 0;
		}
	}
	/// <summary>Result of a seat-count or add-on change call.</summary>
	public class SeatChangeResult
	{
		/// <summary>
		/// Copied from PostAuthRaw's ok flag; the parsed fields below are filled only when it is
		/// true.
		/// </summary>
		public bool Ok;
		public int NewQuantity;
		public int PreviousQuantity;
		public int Added;
		public int ProrationAmount;     // paise
		public long EffectiveAt;
		public string ReplacementAuthUrl;
		public string ProrationUrl;
		public bool IsAddon;            // reusing this result for an addon toggle
		public bool Removal;
		public bool TrialFree;
		public string Addon;            // add-on id the toggle applied to
		public bool Applied;            // the change took effect already
		/// <summary>
		/// Empty on success; on failure holds the server or network message, or the caller's
		/// fallback text.
		/// </summary>
		public string Error = "";
	}

	/// <summary>One pending received design: what a sender shared with this
	/// account.</summary>
	public class ShareLite
	{
		public string ShareId;
		public string Name;
		public string SharedBy;
	}

	/// <summary>
	/// Team desktop notifications: fetches the shares still pending for this
	/// machine's account.
	/// </summary>
	public static class TeamNotify
	{
		/// <summary>GET /templates/shared for this machine's account, bound to
		/// this machine's fingerprint — only shares still pending are kept.</summary>
		public static List<ShareLite> FetchPending()
		{
			var list = new List<ShareLite>();
			try
			{
				// Uses the machine's stored account rather than the login token; with no account
				// the empty list is returned without a request.
				string account = LicenseManager.MachineAccount();
				if (string.IsNullOrEmpty(account)) return list;
				string fp = MachineFingerprint.Compute();
				var req = (HttpWebRequest)WebRequest.Create(Base + "/templates/shared?account=" + Uri.EscapeDataString(account) + "&fp=" + Uri.EscapeDataString(fp));
				req.Method = "GET";
				req.Timeout = 10000;
				req.Proxy = WebRequest.DefaultWebProxy;
				string body;
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new StreamReader(resp.GetResponseStream()))
					body = sr.ReadToEnd();
				// Pair shareId/name/sharedBy/status in order for each entry.
				foreach (Match em in Regex.Matches(body,
					"\"shareId\"\\s*:\\s*\"([^\"]*)\".*?\"name\"\\s*:\\s*\"([^\"]*)\".*?\"sharedBy\"\\s*:\\s*\"([^\"]*)\".*?\"status\"\\s*:\\s*\"([^\"]*)\"",
					RegexOptions.Singleline))
				{
					// Each entry must list shareId, name, sharedBy and status in that order to
					// match; any status other than "pending" is skipped.
					if (em.Groups[4].Value != "pending") continue;   // defensive
					list.Add(new ShareLite {
						ShareId = em.Groups[1].Value,
						Name = em.Groups[2].Value,
						SharedBy = em.Groups[3].Value,
					});
				}
			}
			catch { /* offline / logged out → no toasts */ }
			// Any failure, offline or otherwise, yields the empty list rather than an exception.
			return list;
		}

		/// <summary>
		/// Its own copy of the API address, since StatusClient.Base is private and cannot be
		/// reached from this class.
		/// </summary>
		private static string Base
		{
			get { return ServerAddress.Of("https://api.example"); }
		}
	}
}
