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
        private readonly float _s;
        private readonly TabControl _tabs = new TabControl();
        private readonly TabPage _accountTab = new TabPage("Account");

        public MainForm()
        {
            Text = "NumProof Control Panel";
            // Sizes are scaled by hand through Z, as in LoginView.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = bravilio.Brand.Paper;
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) _s = g.DpiX / 96f;
            }
            catch { _s = 1f; }
            if (_s < 1f) _s = 1f;
            ClientSize = new Size(Z(800), Z(640));
            StartPosition = FormStartPosition.CenterScreen;

            Panel header = new Panel { Dock = DockStyle.Top, Height = Z(56), BackColor = bravilio.Brand.Ink };
            header.Paint += (s, e) => bravilio.Brand.DrawWordmark(e.Graphics, Z(18), Z(10), 22f, true);
            _tabs.Dock = DockStyle.Fill;
            _tabs.Font = F(9.5f);
            _tabs.TabPages.Add(_accountTab);
            // The fill control goes in first so the header docks above it.
            Controls.Add(_tabs);
            Controls.Add(header);

            Load += (s, e) =>
            {
                // Nothing else mints the machine account that --checkin, --poll and the add-in need.
                LicenseManager.EnsureMachineAccount();
                // Opening the Control Panel re-verifies the subscription.
                System.Threading.ThreadPool.QueueUserWorkItem(_ => LicenseFetch.Refresh());
                ShowAccount();
            };
        }

        private int Z(int v) { return (int)Math.Round(v * _s); }
        private Font F(float pt, FontStyle st = FontStyle.Regular) { return (st == FontStyle.Bold && pt >= 12f) ? bravilio.Brand.Display(pt) : bravilio.Brand.Body(pt, st); }

        // ---------- helpers ----------
        private static Panel Page()
        {
            return new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = bravilio.Brand.Paper };
        }

        private Label Line(Control parent, string text, int x, int y, float pt = 9.5f, FontStyle st = FontStyle.Regular)
        {
            Label l = new Label { Text = text, Location = new Point(Z(x), Z(y)), AutoSize = true, MaximumSize = new Size(Z(760 - x), 0), Font = F(pt, st), ForeColor = bravilio.Brand.Ink };
            parent.Controls.Add(l);
            return l;
        }

        private Button Btn(Control parent, string text, int x, int y, int w = 150, bool primary = false)
        {
            Button b = new Button { Text = text, Location = new Point(Z(x), Z(y)), Size = new Size(Z(w), Z(30)), Font = F(9f) };
            if (primary)
            {
                b.BackColor = bravilio.Brand.Violet; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
            }
            parent.Controls.Add(b);
            return b;
        }

        private Label Msg(Control parent, int x, int y)
        {
            Label l = new Label { Location = new Point(Z(x), Z(y)), AutoSize = true, MaximumSize = new Size(Z(740 - x), 0), Font = F(9.5f) };
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>Errors show in red, other notices in emerald, as in LoginView.</summary>
        private static void Say(Label msg, string text, bool error = true)
        {
            msg.ForeColor = error ? bravilio.Brand.Red : bravilio.Brand.Emerald;
            msg.Text = text ?? "";
        }

        /// <summary>
        /// Runs the blocking call on a pool thread and hands its result back on the UI thread; the
        /// button stays disabled meanwhile. The empty catch drops the result once the window is gone.
        /// </summary>
        private void Run<T>(Button btn, Func<T> work, Action<T> done)
        {
            if (btn != null) btn.Enabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                T r = work();
                try { BeginInvoke((Action)(() => { if (btn != null) btn.Enabled = true; done(r); })); } catch { }
            });
        }

        private static void Replace(Control host, Control content)
        {
            foreach (Control c in host.Controls) c.Dispose();
            host.Controls.Clear();
            host.Controls.Add(content);
        }

        // ---------- Account ----------
        private void ShowAccount()
        {
            if (!AuthClient.IsLoggedIn)
            {
                LoginView login = new LoginView();
                login.OnLoggedIn = ShowAccount;
                Replace(_accountTab, login);
                return;
            }
            Panel p = Page();
            Line(p, "Your account", 20, 16, 13f, FontStyle.Bold);
            Label who = Line(p, "Loading…", 20, 52);
            Button logout = Btn(p, "Log out", 20, 84);
            logout.Click += (s, e) => { AuthClient.Logout(); ShowAccount(); };
            Replace(_accountTab, p);
            Run(null, AuthClient.Me, me => who.Text = me.Ok ? "Logged in as " + me.Email : (me.Error ?? "Could not read your account."));
        }
    }
}
