/*
 * Builds the Control Panel window as five tabs whose pages are built on Load and swapped in
 * through Replace, which disposes whatever page it replaces. Every network or disk call goes
 * through Run, which queues the work on the thread pool and hands the result back through
 * BeginInvoke, so handlers copy text-box values into locals on the UI thread before calling it.
 * RefreshOverview reads the account, its overview and the connection location together into shared
 * fields, and both the Account page and the Seats list draw on them. A successful action goes
 * through Done, which reads them again. Labels that a build step creates are kept in fields and
 * checked with Gone before each update, because a rebuilt page or a closed window leaves them null
 * or disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BraviLio.Licensing;

namespace CylaNex
{
    /// <summary>
    /// The Control Panel window: the wordmark strip on top and one tab per area. Every blocking
    /// call runs on a pool thread and its result comes back through BeginInvoke, as in LoginView.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Scale factor taken once from LoginView.ScreenScale; every pixel size and position in the
        /// window goes through Z, which reads it.
        /// </summary>
        private readonly float _s;
        private readonly TabControl _tabs = new TabControl();
        private readonly TabPage _accountTab = new TabPage("Account");
        private readonly TabPage _seatsTab = new TabPage("Seats");
        private readonly TabPage _licenceTab = new TabPage("Licence");
        /// <summary>
        /// Written by ShowVerdict; stays null until BuildLicence runs, and Gone makes ShowVerdict
        /// skip it until then.
        /// </summary>
        private Label _verdict;
        private readonly TabPage _addinTab = new TabPage("Add-in");
        /// <summary>
        /// Written by ShowAddinState; null until BuildAddin runs.
        /// </summary>
        private Label _addinState;
        private readonly TabPage _diagTab = new TabPage("Diagnostics");
        /// <summary>
        /// _report and _productCode are filled together by RefreshReport, so its one Gone check on
        /// _report covers both.
        /// </summary>
        private TextBox _report;
        private Label _productCode;
        // The last reads of the account, shared by the Account page and the Seats tab.
        private AuthResult _me;
        /// <summary>
        /// Null until the first RefreshOverview returns, and set back to null on logout; FillSeats
        /// and the seat-count default both check for that.
        /// </summary>
        private AccountOverview _overview;
        private string _location;
        /// <summary>
        /// Disposed when LoginView replaces the Account page, so RefreshOverview writes it and the
        /// profile boxes only while Gone says it is live.
        /// </summary>
        private Label _accountInfo;
        private TextBox _name, _phone;
        /// <summary>
        /// Points at the list built on the latest Seats visit; FillSeats and OnSeat always act on
        /// that one.
        /// </summary>
        private ListView _seatList;

        public MainForm()
        {
            Text = "NumProof Control Panel";
            // Sizes are scaled by hand through Z, as in LoginView.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = bravilio.Brand.Paper;
            // _s must be set here, before the first Z call on the next line, or every size would
            // be scaled by zero.
            _s = LoginView.ScreenScale();
            ClientSize = new Size(Z(800), Z(640));
            StartPosition = FormStartPosition.CenterScreen;

            // Only the wordmark's offsets go through Z; its 22 pt size is passed as it is.
            Panel header = new Panel { Dock = DockStyle.Top, Height = Z(56), BackColor = bravilio.Brand.Ink };
            header.Paint += (s, e) => bravilio.Brand.DrawWordmark(e.Graphics, Z(18), Z(10), 22f, true);
            _tabs.Dock = DockStyle.Fill;
            _tabs.Font = F(9.5f);
            _tabs.TabPages.Add(_accountTab);
            _tabs.TabPages.Add(_seatsTab);
            _tabs.TabPages.Add(_licenceTab);
            _tabs.TabPages.Add(_addinTab);
            _tabs.TabPages.Add(_diagTab);
            // Each tab switch reruns that tab's refresh, so its data is read again whenever the
            // tab comes into view.
            _tabs.SelectedIndexChanged += (s, e) => OnTabShown();
            // The fill control goes in first so the header docks above it.
            Controls.Add(_tabs);
            Controls.Add(header);

            // The work waits for Load because Run returns results with BeginInvoke, which needs
            // the window's handle; without one, the catch in Run would drop the result.
            Load += (s, e) =>
            {
                // Nothing else mints the machine account that --checkin, --poll and the add-in need.
                LicenseManager.EnsureMachineAccount();
                // Opening the Control Panel re-verifies the subscription.
                Run<bool>(null, LicenseFetch.Refresh, _ => ShowVerdict());
                // Shows LoginView when no one is logged in; otherwise builds the account page and
                // starts its first read.
                ShowAccount();
                // BuildLicence shows the verdict at once; the Refresh callback above shows it
                // again once the re-check returns.
                BuildLicence();
                BuildAddin();
                BuildDiagnostics();
            };
        }

        /// <summary>
        /// Rounds to the nearest pixel: at a scale of 1.25, Z(56) gives 70 and Z(30) gives 37.5,
        /// which rounds to 38.
        /// </summary>
        private int Z(int v) { return (int)Math.Round(v * _s); }
        /// <summary>
        /// Bold text of 12 pt or more takes the Display face and everything else the Body face with
        /// the given style, so 13 pt bold headings use Display while 9 pt bold field captions stay
        /// Body.
        /// </summary>
        private Font F(float pt, FontStyle st = FontStyle.Regular) { return (st == FontStyle.Bold && pt >= 12f) ? bravilio.Brand.Display(pt) : bravilio.Brand.Body(pt, st); }

        // ---------- helpers ----------
        private static Panel Page()
        {
            // Each tab's content is one docked, scrolling panel, so Replace can swap a whole page
            // in one step.
            return new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = bravilio.Brand.Paper };
        }

        private Label Line(Control parent, string text, int x, int y, float pt = 9.5f, FontStyle st = FontStyle.Regular)
        {
            // With AutoSize, the width cap of 760 design pixels less x makes long text wrap before
            // the page's right edge, and a height of 0 leaves the height uncapped. UseMnemonic off
            // keeps an ampersand in server text from turning into an underline.
            Label l = new Label { Text = text, Location = new Point(Z(x), Z(y)), AutoSize = true, UseMnemonic = false, MaximumSize = new Size(Z(760 - x), 0), Font = F(pt, st), ForeColor = bravilio.Brand.Ink };
            parent.Controls.Add(l);
            return l;
        }

        private Button Btn(Control parent, string text, int x, int y, int w = 150, bool primary = false)
        {
            // Width defaults to 150 and the height is always 30, both scaled; a primary button is
            // flat violet with white text and no border.
            Button b = new Button { Text = text, Location = new Point(Z(x), Z(y)), Size = new Size(Z(w), Z(30)), Font = F(9f) };
            if (primary)
            {
                b.BackColor = bravilio.Brand.Violet; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
            }
            parent.Controls.Add(b);
            return b;
        }

        private TextBox Field(Control parent, string label, int x, int y, int w = 300, bool pw = false)
        {
            // The caption sits at y and the box 20 design pixels below it. Callers therefore put
            // the matching button at y + 18 to line up with the box, as Assign at 224 beside its
            // field at 206. Only the box is returned.
            parent.Controls.Add(new Label { Text = label, Location = new Point(Z(x), Z(y)), AutoSize = true, Font = F(9f, FontStyle.Bold) });
            TextBox tb = new TextBox { Location = new Point(Z(x), Z(y + 20)), Width = Z(w), Font = F(10f), UseSystemPasswordChar = pw };
            parent.Controls.Add(tb);
            return tb;
        }

        private Label Msg(Control parent, int x, int y)
        {
            // Status line for Say; it wraps at 740 less x, twenty design pixels narrower than
            // Line.
            Label l = new Label { Location = new Point(Z(x), Z(y)), AutoSize = true, UseMnemonic = false, MaximumSize = new Size(Z(740 - x), 0), Font = F(9.5f) };
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>Errors show in red, other notices in emerald, as in LoginView.</summary>
        private static void Say(Label msg, string text, bool error = true)
        {
            // A null text clears the label instead of failing.
            msg.ForeColor = error ? bravilio.Brand.Red : bravilio.Brand.Emerald;
            msg.Text = text ?? "";
        }

        /// <summary>
        /// Runs the blocking call on a pool thread and hands its result back on the UI thread; the
        /// button stays disabled meanwhile. The empty catch drops the result once the window is gone.
        /// </summary>
        private void Run<T>(Button btn, Func<T> work, Action<T> done)
        {
            // btn is null for background reads, such as the first overview read or the verdict
            // re-check in Load.
            if (btn != null) btn.Enabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // work runs off the UI thread, so it must not touch controls; that is why callers
                // read their text boxes before calling Run.
                T r = work();
                // The button is enabled again before done runs, so a done that throws still leaves
                // it usable.
                try { BeginInvoke((Action)(() => { if (btn != null) btn.Enabled = true; done(r); })); } catch { }
            });
        }

        /// <summary>Opens an address in the browser; where none can be started, the message gives the address.</summary>
        private static void Open(string url, Label msg, string opened)
        {
            // Any failure to start a browser falls to the catch, which shows the address as a
            // notice rather than as an error.
            try { System.Diagnostics.Process.Start(url); Say(msg, opened, false); }
            catch { Say(msg, "Open " + url + " in your browser.", false); }
        }

        /// <summary>
        /// Null covers a page that was never built; IsDisposed covers one that Replace or closing
        /// the window has thrown away.
        /// </summary>
        private static bool Gone(Control c) { return c == null || c.IsDisposed; }

        private void OnTabShown()
        {
            // Switching to Account while logged out does nothing, because the tab then holds
            // LoginView. Seats is rebuilt in full on each visit, while the other tabs only read
            // again into the pages built on Load.
            if (_tabs.SelectedTab == _accountTab && AuthClient.IsLoggedIn) RefreshOverview(null);
            else if (_tabs.SelectedTab == _seatsTab) ShowSeats();
            else if (_tabs.SelectedTab == _licenceTab) ShowVerdict();
            else if (_tabs.SelectedTab == _addinTab) ShowAddinState();
            else if (_tabs.SelectedTab == _diagTab) RefreshReport(null);
        }

        /// <summary>
        /// Swaps a tab's whole content; any field that still points at a label on the old page
        /// becomes Gone.
        /// </summary>
        private static void Replace(Control host, Control content)
        {
            // Disposing a control takes it out of its parent's collection, so the old ones are
            // copied out before they are disposed.
            Control[] old = new Control[host.Controls.Count];
            host.Controls.CopyTo(old, 0);
            host.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            // The new page is added only after the old controls are gone, so the host never docks
            // two pages.
            host.Controls.Add(content);
        }

        // ---------- Account ----------
        private void ShowAccount()
        {
            // When logged out, LoginView takes the tab and calls ShowAccount back after a login,
            // which then reaches the page below.
            if (!AuthClient.IsLoggedIn)
            {
                LoginView login = new LoginView();
                login.OnLoggedIn = ShowAccount;
                Replace(_accountTab, login);
                return;
            }
            Panel p = Page();
            Line(p, "Your account", 20, 16, 13f, FontStyle.Bold);
            // Placeholder until RefreshOverview fills it in; the 380 cap makes it wrap before the
            // profile column at x 430.
            _accountInfo = Line(p, "Loading…", 20, 52);
            _accountInfo.MaximumSize = new Size(Z(380), 0);
            // One message line serves every action on the page, so each result replaces the one
            // before it.
            Label msg = Msg(p, 20, 470);
            Button activate = Btn(p, "Activate this computer", 20, 320, 180);
            Button release = Btn(p, "Release this computer", 210, 320, 180);
            Button subscribe = Btn(p, "Subscribe", 20, 360, 180, true);
            Button cancel = Btn(p, "Cancel subscription", 210, 360, 180);
            Button refresh = Btn(p, "Refresh", 20, 400, 180);
            Button logout = Btn(p, "Log out", 210, 400, 180);

            Line(p, "Profile", 430, 16, 13f, FontStyle.Bold);
            _name = Field(p, "Name / firm", 430, 52);
            _phone = Field(p, "Phone", 430, 104);
            Button save = Btn(p, "Save profile", 430, 156);
            Line(p, "Password", 430, 210, 13f, FontStyle.Bold);
            TextBox current = Field(p, "Current password", 430, 246, 300, true);
            TextBox fresh = Field(p, "New password (min 8)", 430, 298, 300, true);
            Button change = Btn(p, "Change password", 430, 350);

            // The message shows whether or not the call worked, and the expiry is added only when
            // one comes back, so "Activated." with an expiry X reads "Activated. Valid until X.".
            activate.Click += (s, e) => Run(activate, () =>
            {
                string m, expiry;
                bool ok = StatusClient.Activate(out m, out expiry);
                return Tuple.Create(ok, m + (expiry != null ? " Valid until " + expiry + "." : ""));
            }, r => Done(msg, r.Item1, r.Item2));
            release.Click += (s, e) => Run(release, () => { string m; bool ok = StatusClient.ReleaseAccount(out m); return Tuple.Create(ok, m); }, r => Done(msg, r.Item1, r.Item2));
            // Opens the checkout for this machine's account without reading the account again, so
            // a payment shows only after Refresh or a tab switch.
            subscribe.Click += (s, e) => Open(StatusClient.SubscribeUrl(LicenseManager.MachineAccount()), msg, "The checkout is open in your browser.");
            cancel.Click += (s, e) =>
            {
                // Any answer but Yes stops before a call is made.
                if (MessageBox.Show(this, "Cancel your NumProof subscription?", "NumProof", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The account is read on the UI thread, so only a string crosses to the pool
                // thread.
                string account = LicenseManager.MachineAccount();
                Run(cancel, () => { string m; bool ok = StatusClient.Cancel(account, out m); return Tuple.Create(ok, m); }, r => Done(msg, r.Item1, r.Item2));
            };
            refresh.Click += (s, e) => RefreshOverview(refresh);
            // Clearing _overview stops the Seats tab from showing the old account's seats and
            // sends its seat count back to 1; ShowAccount then puts LoginView in.
            logout.Click += (s, e) => { AuthClient.Logout(); _overview = null; ShowAccount(); };
            save.Click += (s, e) =>
            {
                // Both values are trimmed and copied here, before the work leaves the UI thread.
                string name = _name.Text.Trim(), phone = _phone.Text.Trim();
                // A success shows a fixed notice and reads the account again through Done; a
                // failure shows r.Error.
                Run(save, () => AuthClient.UpdateProfile(name, phone), r => Done(msg, r.Ok, r.Ok ? "Profile saved." : r.Error));
            };
            change.Click += (s, e) =>
            {
                // Passwords are taken as typed, without the trimming the other fields get.
                string cur = current.Text, pw = fresh.Text;
                Run(change, () => { string m; bool ok = AuthClient.ChangePassword(cur, pw, out m); return Tuple.Create(ok, m); }, r =>
                {
                    // Say is used instead of Done, so a password change does not read the account
                    // again. The boxes clear only on success, leaving a failed attempt to be
                    // corrected.
                    Say(msg, r.Item2, !r.Item1);
                    if (r.Item1) { current.Text = ""; fresh.Text = ""; }
                });
            };
            // The page goes in before the read starts, so the read's callback finds _accountInfo
            // live.
            Replace(_accountTab, p);
            RefreshOverview(null);
        }

        /// <summary>Shows a call's message; a success reads the account again.</summary>
        private void Done(Label msg, bool ok, string text)
        {
            Say(msg, text, !ok);
            if (ok) RefreshOverview(null);
        }

        /// <summary>Reads the account, its overview and this connection's location, then shows them.</summary>
        private void RefreshOverview(Button btn)
        {
            // The three calls run one after another on one pool thread, and the page updates only
            // once all three have returned.
            Run(btn, () => Tuple.Create(AuthClient.Me(), StatusClient.Overview(), StatusClient.ConnectionLocation()), r =>
            {
                // The fields are stored even when the Account page is gone, so a later Seats visit
                // starts from the newest overview.
                _me = r.Item1; _overview = r.Item2; _location = r.Item3;
                if (!Gone(_accountInfo))
                {
                    _accountInfo.Text = AccountText();
                    // The name and phone boxes take the server's values on every read, including
                    // the one after any successful action, so unsaved edits there are replaced.
                    _name.Text = _me.Name ?? "";
                    _phone.Text = _me.Phone ?? "";
                }
                // The seat list is refilled whether or not the Account page exists; FillSeats
                // checks its own list.
                FillSeats();
            });
        }

        private string AccountText()
        {
            AccountOverview o = _overview;
            // Email falls back to _me.Error, so a failed read shows its error on the Email line.
            string t = "Name: " + (_me.Name ?? "—") + "\nEmail: " + (_me.Email ?? _me.Error ?? "—") + "\n\n";
            // When the overview read fails, only the location and this-computer lines follow.
            if (!o.Ok) t += "Could not read your account.\n";
            else
            {
                // The plan is left out when null: State "active", no plan and 500 per seat gives
                // "Subscription: active (500 per seat)".
                t += "Subscription: " + o.State + (o.Plan != null ? ", plan " + o.Plan : "") + " (" + o.RupeesPerSeat + " per seat)\n";
                if (!string.IsNullOrEmpty(o.NextCharge)) t += "Next charge: " + o.NextCharge + "\n";
                if (!string.IsNullOrEmpty(o.TrialEnd)) t += "Trial ends: " + o.TrialEnd + " (" + o.DaysLeft + " days left)\n";
                // A SeatsTotal of 5 with 3 bound and 2 free reads "Seats: 5 in all, 3 bound, 2
                // free".
                t += "Seats: " + o.SeatsTotal + " in all, " + o.SeatsBound + " bound, " + o.SeatsFree + " free\n";
                t += "Admin: " + (o.AdminName ?? "") + " <" + (o.AdminEmail ?? "") + ">\n";
                t += "Add-on: " + o.Addon + (string.IsNullOrEmpty(o.PendingAddon) ? "" : " (pending: " + o.PendingAddon + ")") + "\n";
                // A null ThisMachine means this computer holds no seat and is shown as "none".
                t += "This computer's seat: " + (o.ThisMachine != null ? o.ThisMachine.Id + " (" + o.ThisMachine.Status + ")" : "none") + "\n";
            }
            t += "Connection location: " + (_location ?? "unknown") + "\n";
            t += "This computer: " + Diagnostics.DisplayName + ", account " + Diagnostics.InstallAccount();
            return t;
        }

        // ---------- Seats ----------
        private void ShowSeats()
        {
            Panel p = Page();
            // When logged out, a one-line page replaces any earlier list, and _seatList is left on
            // that disposed list, which Gone then skips.
            if (!AuthClient.IsLoggedIn)
            {
                Line(p, "Log in on the Account tab first to manage seats.", 20, 20, 11f);
                Replace(_seatsTab, p);
                return;
            }
            // A new list on every visit; from here on, FillSeats and OnSeat use this one.
            _seatList = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Location = new Point(Z(20), Z(16)), Size = new Size(Z(740), Z(180)), Font = F(9f) };
            // The six columns follow the order in which FillSeats writes each seat's values.
            foreach (string c in new[] { "Seat", "Status", "Invite email", "Location", "Last seen", "This computer" })
                _seatList.Columns.Add(c, Z(c == "Invite email" ? 170 : 110));
            p.Controls.Add(_seatList);
            Label msg = Msg(p, 20, 470);

            TextBox assignTo = Field(p, "Assign a new seat to (email)", 20, 206, 280);
            Button assign = Btn(p, "Assign", 310, 224, 100, true);
            TextBox transferTo = Field(p, "Transfer the selected seat to (email)", 430, 206, 220);
            Button transfer = Btn(p, "Transfer", 660, 224, 100);
            Button release = Btn(p, "Release selected", 20, 264, 140);
            Button remove = Btn(p, "Remove selected", 170, 264, 140);

            p.Controls.Add(new Label { Text = "Seats", Location = new Point(Z(20), Z(312)), AutoSize = true, Font = F(9f, FontStyle.Bold) });
            NumericUpDown count = new NumericUpDown { Location = new Point(Z(20), Z(332)), Width = Z(80), Minimum = 1, Maximum = 500, Font = F(10f) };
            // Starts at the current total clamped to 1 through 500, so with no overview yet, or a
            // total of 0, it shows 1.
            count.Value = Math.Max(1, Math.Min(500, _overview != null ? _overview.SeatsTotal : 1));
            p.Controls.Add(count);
            Button seats = Btn(p, "Change seats", 110, 330, 140);
            p.Controls.Add(new Label { Text = "Add-on", Location = new Point(Z(300), Z(312)), AutoSize = true, Font = F(9f, FontStyle.Bold) });
            ComboBox addon = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(Z(300), Z(332)), Width = Z(100), Font = F(10f) };
            // These strings go to ChangeAddon as they are; the box always starts at none, not at
            // the account's current add-on.
            addon.Items.AddRange(new object[] { "none", "web", "fs" });
            addon.SelectedIndex = 0;
            p.Controls.Add(addon);
            Button setAddon = Btn(p, "Change add-on", 410, 330, 140);

            TextBox claimCode = Field(p, "Claim a seat here: code", 20, 376, 180);
            TextBox claimPw = Field(p, "Password", 210, 376, 180, true);
            Button claim = Btn(p, "Claim on this computer", 400, 394, 180, true);

            assign.Click += (s, e) =>
            {
                string email = assignTo.Text.Trim();
                // Only emptiness is checked here.
                if (email.Length == 0) { Say(msg, "Enter an email."); return; }
                Run(assign, () =>
                {
                    string code, pw, m;
                    bool ok = StatusClient.Assign(email, out code, out pw, out m);
                    // On success the new seat's code and password are shown in the message line so
                    // they can be passed on.
                    return Tuple.Create(ok, ok ? m + " Pass on the code " + code + " and the password " + pw + "." : m);
                }, r => Done(msg, r.Item1, r.Item2));
            };
            // Release, remove and transfer all go through OnSeat, which supplies the selected
            // seat's id.
            release.Click += (s, e) => OnSeat(release, msg, id => { string m; bool ok = StatusClient.SeatRelease(id, out m); return Tuple.Create(ok, m); });
            remove.Click += (s, e) => OnSeat(remove, msg, id => { string m; bool ok = StatusClient.SeatRemove(id, out m); return Tuple.Create(ok, m); });
            transfer.Click += (s, e) =>
            {
                string email = transferTo.Text.Trim();
                if (email.Length == 0) { Say(msg, "Enter an email."); return; }
                OnSeat(transfer, msg, id =>
                {
                    string pw, m;
                    bool ok = StatusClient.SeatTransfer(id, email, out pw, out m);
                    // On success the message carries the new password for the seat.
                    return Tuple.Create(ok, ok ? m + " The new password is " + pw + "." : m);
                });
            };
            seats.Click += (s, e) =>
            {
                // Value is a decimal, and the control's range keeps the cast between 1 and 500.
                int n = (int)count.Value;
                // The notice uses NewQuantity from the result, not the n that was asked for.
                Run(seats, () => StatusClient.ChangeSeats(n), r => Changed(msg, r, "The seat count is now " + r.NewQuantity + "."));
            };
            setAddon.Click += (s, e) =>
            {
                // DropDownList with index 0 set at build time means an item is always selected.
                string target = (string)addon.SelectedItem;
                Run(setAddon, () => StatusClient.ChangeAddon(target), r => Changed(msg, r, "The add-on is now " + r.Addon + "."));
            };
            claim.Click += (s, e) =>
            {
                string code = claimCode.Text.Trim(), pw = claimPw.Text;
                Run(claim, () =>
                {
                    string m, expiry;
                    bool ok = StatusClient.Claim(code, pw, out m, out expiry);
                    // Unlike Activate, the expiry is added only on success.
                    return Tuple.Create(ok, m + (ok && expiry != null ? " Valid until " + expiry + "." : ""));
                }, r => Done(msg, r.Item1, r.Item2));
            };
            // FillSeats shows the last overview straight away; RefreshOverview then fills the list
            // again from a fresh read.
            Replace(_seatsTab, p);
            FillSeats();
            RefreshOverview(null);
        }

        private void OnSeat(Button btn, Label msg, Func<string, Tuple<bool, string>> call)
        {
            // Checked on the UI thread, before any call is made.
            if (_seatList.SelectedItems.Count == 0) { Say(msg, "Select a seat in the list first."); return; }
            // The seat id is the first column's text, read here because the work runs off the UI
            // thread.
            string id = _seatList.SelectedItems[0].Text;
            Run(btn, () => call(id), r => Done(msg, r.Item1, r.Item2));
        }

        /// <summary>Shows a seat or add-on change and opens its payment or authorisation page when it has one.</summary>
        private void Changed(Label msg, SeatChangeResult r, string text)
        {
            Done(msg, r.Ok, r.Ok ? text : r.Error);
            // ProrationUrl wins when both are set. Done has already shown the text, and Open then
            // replaces it with the payment notice, or with the address when no browser starts.
            string url = r.ProrationUrl ?? r.ReplacementAuthUrl;
            if (r.Ok && !string.IsNullOrEmpty(url)) Open(url, msg, text + " Finish the payment in your browser.");
        }

        private void FillSeats()
        {
            // Returns when the Seats page was never built or was replaced, or when no overview has
            // been read yet.
            if (Gone(_seatList) || _overview == null) return;
            // Cleared first, so each read replaces the rows instead of adding duplicates.
            _seatList.Items.Clear();
            foreach (SeatInfo seat in _overview.Seats)
                _seatList.Items.Add(new ListViewItem(new[] { seat.Id, seat.Status, seat.InviteEmail, seat.Location, seat.LastSeen, seat.BoundHere ? "yes" : "" }));
        }

        // ---------- Licence ----------
        private void BuildLicence()
        {
            Panel p = Page();
            Line(p, "Access on this computer", 20, 16, 13f, FontStyle.Bold);
            _verdict = Line(p, "", 20, 48, 10.5f);
            Label msg = Msg(p, 20, 470);

            Line(p, "Free 15-day trial", 20, 112, 13f, FontStyle.Bold);
            TextBox email = Field(p, "Email", 20, 146, 300);
            Button send = Btn(p, "Send code", 330, 164, 130);
            TextBox code = Field(p, "Code from the email", 20, 198, 140);
            // Six characters, matching the six-digit code the send notice promises.
            code.MaxLength = 6;
            Button start = Btn(p, "Start trial", 170, 216, 150, true);

            Line(p, "Licence key", 20, 268, 13f, FontStyle.Bold);
            TextBox key = new TextBox { Multiline = true, Location = new Point(Z(20), Z(302)), Size = new Size(Z(600), Z(80)), Font = F(9.5f) };
            p.Controls.Add(key);
            Button install = Btn(p, "Install key", 20, 392, 150, true);

            send.Click += (s, e) =>
            {
                string em = email.Text.Trim();
                if (em.Length == 0) { Say(msg, "Enter your email."); return; }
                // The notice is set before Run, so it stays on screen while the call runs.
                Say(msg, "Sending…", false);
                Run(send, () => { string err; bool ok = TrialClient.RequestOtp(em, out err); return Tuple.Create(ok, err); },
                    r => Say(msg, r.Item1 ? "We've emailed you a 6-digit code." : r.Item2, !r.Item1));
            };
            start.Click += (s, e) =>
            {
                string em = email.Text.Trim(), otp = code.Text.Trim();
                if (em.Length == 0) { Say(msg, "Enter your email."); return; }
                Say(msg, "Please wait…", false);
                Run(start, () =>
                {
                    string err;
                    // The grant is requested for this machine's fingerprint and saved on the pool
                    // thread before the UI hears of it, so the ShowVerdict that follows can see
                    // it.
                    string grant = TrialClient.Verify(em, otp, MachineFingerprint.Compute(), out err);
                    if (grant != null) TrialManager.SaveGrant(grant);
                    return Tuple.Create(grant != null, err);
                }, r => { Say(msg, r.Item1 ? "Your free trial has started." : r.Item2, !r.Item1); ShowVerdict(); });
            };
            install.Click += (s, e) =>
            {
                string k = key.Text.Trim();
                // Runs on the UI thread without Run, checking the key against this machine's
                // account at the current UTC time.
                LicenseResult res = LicenseManager.Evaluate(k, LicenseManager.MachineAccount(), DateTime.UtcNow);
                // As LicenseFetch does: only a key for this machine that is Active or Expired is kept.
                if (res.State == LicenseState.Active || res.State == LicenseState.Expired)
                {
                    // A failed save stops here, before the verdict is shown again.
                    try { LicenseManager.SaveKey(k); }
                    catch (Exception ex) { Say(msg, "Could not save the key: " + ex.Message); return; }
                }
                // Every state but Active shows in red, including an Expired key that was saved
                // above.
                Say(msg, res.Message, res.State != LicenseState.Active);
                ShowVerdict();
            };
            Replace(_licenceTab, p);
            ShowVerdict();
        }

        private void ShowVerdict()
        {
            if (Gone(_verdict)) return;
            AccessResult a = AccessManager.Evaluate(DateTime.UtcNow);
            // Green when unlocked, red otherwise.
            _verdict.ForeColor = a.Unlocked ? bravilio.Brand.Emerald : bravilio.Brand.Red;
            // Only a trial adds the days left: a trial with 9 days reads "Trial: " + message + "
            // (9 days left)".
            _verdict.Text = a.Level + ": " + a.Message + (a.Level == AccessLevel.Trial ? " (" + a.TrialDaysLeft + " days left)" : "");
        }

        // ---------- Add-in ----------
        private void BuildAddin()
        {
            Panel p = Page();
            Line(p, "NumProof add-in for Excel", 20, 16, 13f, FontStyle.Bold);
            _addinState = Line(p, "", 20, 52, 10.5f);
            // The folder is written once, when the page is built.
            Line(p, "Folder: " + AddinInstaller.InstallDir, 20, 80);
            Button install = Btn(p, "Install / update", 20, 116, 150, true);
            Button uninstall = Btn(p, "Uninstall", 180, 116, 150);
            Label msg = Msg(p, 20, 162);
            install.Click += (s, e) =>
            {
                Say(msg, "Downloading the add-in…", false);
                // The download notice shows first and is replaced by the installer's message once
                // it returns.
                Run(install, () => { string m; bool ok = AddinInstaller.InstallOrUpdate(out m); return Tuple.Create(ok, m); },
                    r => { Say(msg, r.Item2, !r.Item1); ShowAddinState(); });
            };
            // Uninstall returns nothing, so the work returns true only to fit Run's Func<T>.
            uninstall.Click += (s, e) => Run(uninstall, () => { AddinInstaller.Uninstall(); return true; },
                r => { Say(msg, "The add-in was removed.", false); ShowAddinState(); });
            Replace(_addinTab, p);
            ShowAddinState();
        }

        private void ShowAddinState()
        {
            if (Gone(_addinState)) return;
            // Read on the UI thread each time the tab is shown or an install or uninstall
            // finishes.
            bool installed = AddinInstaller.IsInstalled();
            _addinState.ForeColor = installed ? bravilio.Brand.Emerald : bravilio.Brand.InkSoft;
            _addinState.Text = installed ? "Installed for Excel." : "Not installed.";
        }

        // ---------- Diagnostics ----------
        private void BuildDiagnostics()
        {
            Panel p = Page();
            // A fixed monospace font that does not go through F.
            _report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(Z(20), Z(16)), Size = new Size(Z(740), Z(230)), Font = new Font(FontFamily.GenericMonospace, 9f), BackColor = Color.White };
            p.Controls.Add(_report);
            _productCode = Line(p, "", 20, 254);
            Button refresh = Btn(p, "Refresh", 610, 252, 150);
            Label msg = Msg(p, 20, 490);

            Button net = Btn(p, "Test internet", 20, 284, 150);
            Label netResult = Line(p, "", 180, 291);
            // Starts from the stored setting, and each toggle writes straight back to it without
            // Run.
            CheckBox notify = new CheckBox { Text = "Desktop notifications for templates shared with me", Checked = NotificationSettings.Enabled, Location = new Point(Z(20), Z(322)), AutoSize = true, Font = F(9.5f) };
            p.Controls.Add(notify);
            Button update = Btn(p, "Check for updates", 20, 352, 150);
            Label updateResult = Line(p, "", 180, 359);
            LinkLabel download = new LinkLabel { Text = "Download", Visible = false, AutoSize = true, LinkColor = bravilio.Brand.Violet, Font = F(9.5f) };
            p.Controls.Add(download);
            Button remove = Btn(p, "Uninstall NumProof", 20, 450, 150);

            refresh.Click += (s, e) => RefreshReport(refresh);
            // TestInternetTime itself is the work, and its string result goes straight into
            // netResult.
            net.Click += (s, e) => { netResult.Text = "Testing…"; Run(net, Diagnostics.TestInternetTime, r => netResult.Text = r); };
            notify.CheckedChanged += (s, e) => NotificationSettings.Enabled = notify.Checked;
            update.Click += (s, e) => Run(update, UpdateClient.Check, u =>
            {
                // The link shows only when the check worked, an update exists and it has an
                // address; Tag keeps that address for the click.
                download.Visible = u.Ok && u.UpdateAvailable && !string.IsNullOrEmpty(u.Url);
                download.Tag = u.Url;
                updateResult.Text = !u.Ok ? "Could not check for updates."
                    : u.UpdateAvailable ? "Version " + u.Latest + " is available (this is " + u.Current + ")." + (u.Changelog != null ? "\n" + u.Changelog : "")
                    : "You have the latest version (" + u.Current + ").";
                // The link is moved below the result after every check, because a changelog can
                // make the label taller.
                download.Location = new Point(updateResult.Left, updateResult.Bottom + Z(4));
            });
            download.LinkClicked += (s, e) => Open((string)download.Tag, msg, "The download is open in your browser.");
            remove.Click += (s, e) =>
            {
                if (MessageBox.Show(this, "Remove NumProof from this computer?", "NumProof", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Runs the removal on a pool thread only after a Yes.
                Run(remove, Uninstall, r => Say(msg, r, false));
            };
            Replace(_diagTab, p);
        }

        private void RefreshReport(Button btn)
        {
            Run(btn, () => Tuple.Create(Diagnostics.BuildReport(), Diagnostics.FindProductCode()), r =>
            {
                // _productCode is built together with _report, so one check covers both.
                if (Gone(_report)) return;
                // A multiline TextBox breaks lines only at CRLF, so every line ending becomes
                // CRLF: "a\r\nb\nc" turns into "a\nb\nc" and then "a\r\nb\r\nc".
                _report.Text = r.Item1.Replace("\r\n", "\n").Replace("\n", "\r\n");
                _productCode.Text = "Installer product code: " + (r.Item2 ?? "none found");
            });
        }

        /// <summary>Removes the scheduled tasks and the add-in, then hands over to the installer's own uninstall.</summary>
        private static string Uninstall()
        {
            // The scheduled tasks and the add-in are removed first, so they are gone even when no
            // installer entry is found or the installer does not start.
            CheckinTask.Remove();
            AddinInstaller.Uninstall();
            string code = Diagnostics.FindProductCode();
            if (code == null) return "The scheduled tasks and the add-in were removed. No installer entry was found for NumProof.";
            try
            {
                // Starts msiexec directly with /x and the product code, and returns once it has
                // started without waiting for it to finish.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", "/x " + code) { UseShellExecute = false });
                return "The scheduled tasks and the add-in were removed, and the installer is removing NumProof.";
            }
            catch (Exception ex) { return "The scheduled tasks and the add-in were removed, but the installer did not start: " + ex.Message; }
        }
    }
}
