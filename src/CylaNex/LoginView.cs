/*
 * Shows a sign-in card that switches among password login, sign-up, password reset and
 * emailed-code login, plus two screens reached only from code: the code-entry step and
 * authenticator two-factor entry. Render rebuilds the card from _mode after stopping the countdown
 * timer and disposing the old controls. ShowCodeStep and ShowLogin2fa do the same clear-out
 * themselves without changing _mode. Each AuthClient call runs on a thread-pool thread using
 * values read on the UI thread beforehand, and its result comes back through BeginInvoke. Layout
 * numbers are written for 96 DPI and scaled by Z, and status text goes to the current screen's
 * message label through Say.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BraviLio.Licensing;

namespace CylaNex
{
    internal class LoginView : UserControl
    {
        /// <summary>
        /// Raised on the UI thread, from the BeginInvoke callback, after any successful login,
        /// sign-up, code verification or reset; nothing happens if no handler is set.
        /// </summary>
        public Action OnLoggedIn;

        /// <summary>
        /// Selects the screen Render builds: "login", "signup" and "forgot" have their own screens,
        /// and any other value, such as "code", falls through to RenderCode.
        /// </summary>
        private string _mode = "login";
        /// <summary>
        /// Scale factor computed once in the constructor; Z multiplies every layout number by it,
        /// so the card does not rescale if the DPI changes later.
        /// </summary>
        private readonly float _s;
        private readonly Panel _card = new Panel();
        /// <summary>
        /// Points at the message label of the screen built most recently; each screen creates a new
        /// one through Msg.
        /// </summary>
        private Label _msg;
        private Timer _otpTimer;
        /// <summary>
        /// Seconds left before the emailed code expires; set by StartCountdown and decremented once
        /// per tick.
        /// </summary>
        private int _otpLeft;

        private static readonly Color Purple = bravilio.Brand.Violet;

        public LoginView()
        {
            Dock = DockStyle.Fill;
            // Automatic scaling is off because every size and position is scaled by hand through
            // Z.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = bravilio.Brand.Paper;
            _s = ScreenScale();
            // The card is 380 by 440 at 96 DPI, and at a scale of 1.5 it becomes 570 by 660.
            _card.Size = new Size(Z(380), Z(440));
            Controls.Add(_card);
            // Recenters on every resize, so the card stays in the middle as the window changes
            // size.
            Resize += (s, e) => Recenter();
            Render();
            Recenter();
        }

        /// <summary>The screen's scale factor, shared with MainForm.</summary>
        internal static float ScreenScale()
        {
            float s;
            try
            {
                // DpiX over 96 gives the scale, so 144 DPI gives 1.5; any failure to get a screen
                // Graphics falls back to 1.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) s = g.DpiX / 96f;
            }
            catch { s = 1f; }
            // The scale is clamped to at least 1, so layouts never shrink below their 96 DPI size.
            return s < 1f ? 1f : s;
        }

        private int Z(int v) { return (int)Math.Round(v * _s); }
        /// <summary>
        /// Only bold text of 12 points or more uses the display face, so the 11 point bold on
        /// Primary buttons still uses the body face.
        /// </summary>
        private Font F(float pt, FontStyle st = FontStyle.Regular) { return (st == FontStyle.Bold && pt >= 12f) ? bravilio.Brand.Display(pt) : bravilio.Brand.Body(pt, st); }

        private void Recenter()
        {
            // Centers the card but keeps at least a Z(10) margin: a 300 pixel wide view with a 380
            // pixel card would give a negative offset, so the card sits at Z(10) instead.
            _card.Location = new Point(Math.Max(Z(10), (Width - _card.Width) / 2), Math.Max(Z(10), (Height - _card.Height) / 2));
        }

        // ---------- helpers ----------
        private TextBox Field(string label, int y, bool pw = false)
        {
            _card.Controls.Add(new Label { Text = label, Location = new Point(Z(2), Z(y)), AutoSize = true, Font = F(9f, FontStyle.Bold) });
            // The box sits 20 units below its label and is 376 wide, which fits inside the 380
            // wide card at x = 2.
            TextBox tb = new TextBox { Location = new Point(Z(2), Z(y + 20)), Width = Z(376), Font = F(10.5f), UseSystemPasswordChar = pw };
            _card.Controls.Add(tb);
            return tb;
        }

        private Button Primary(string text, int y)
        {
            Button b = new Button { Text = text, Location = new Point(Z(2), Z(y)), Size = new Size(Z(376), Z(40)), BackColor = Purple, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = F(11f, FontStyle.Bold) };
            b.FlatAppearance.BorderSize = 0;
            _card.Controls.Add(b);
            return b;
        }

        private Button Secondary(string text, int x, int y)
        {
            Button b = new Button { Text = text, Location = new Point(Z(x), Z(y)), Size = new Size(Z(104), Z(30)), Font = F(9f) };
            _card.Controls.Add(b);
            return b;
        }

        private LinkLabel Link(string text, int y)
        {
            LinkLabel l = new LinkLabel { Text = text, Location = new Point(Z(2), Z(y)), AutoSize = true, LinkColor = Purple, Font = F(9.5f) };
            _card.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Errors show in red and progress or success in green; the call does nothing before any
        /// message label exists.
        /// </summary>
        private void Say(string text, bool error = true) { if (_msg == null) return; _msg.ForeColor = error ? bravilio.Brand.Red : bravilio.Brand.Emerald; _msg.Text = text; }

        private void Render()
        {
            // The countdown timer must stop before the controls are cleared, or it would keep
            // ticking against a label that has been removed. Disposing a control takes it out of
            // the card and frees its handle.
            StopOtpTimer();
            while (_card.Controls.Count > 0) _card.Controls[0].Dispose();
            AddLogo();
            if (_mode == "login") RenderLogin();
            else if (_mode == "signup") RenderSignup();
            else if (_mode == "forgot") RenderForgot();
            else RenderCode();
        }

        private void AddLogo()
        {
            PictureBox logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Location = new Point(Z(0), Z(10)), Size = new Size(Z(220), Z(34)) };
            // A missing or unreadable wordmark file is ignored and leaves the logo box empty.
            try { logo.Image = Image.FromFile(Path.Combine(Application.StartupPath, "wordmark_color.png")); } catch { }
            // A picture box leaves its image alone when disposed; the image holds the file open.
            logo.Disposed += (s, e) => { if (logo.Image != null) logo.Image.Dispose(); };
            _card.Controls.Add(logo);
        }

        private void StopOtpTimer()
        {
            if (_otpTimer != null)
            {
                _otpTimer.Stop();
                _otpTimer.Dispose();
                _otpTimer = null;
            }
        }

        private Label Sub(string text, int y)
        {
            Label l = new Label { Text = text, Location = new Point(Z(2), Z(y)), AutoSize = true, Font = F(11f), ForeColor = bravilio.Brand.InkSoft };
            _card.Controls.Add(l);
            return l;
        }

        private Label Msg(int y)
        {
            // MaximumSize caps the width at the card's content width with unlimited height, so
            // long server messages wrap instead of running off the card.
            _msg = new Label { Location = new Point(Z(2), Z(y)), AutoSize = true, MaximumSize = new Size(Z(376), 0), Font = F(9.5f) };
            _card.Controls.Add(_msg);
            return _msg;
        }

        // ---------- screens ----------
        private void RenderLogin()
        {
            Sub("Log in to your account", 42);
            TextBox email = Field("Email", 80);
            TextBox pass = Field("Password", 132, true);
            Button btn = Primary("Log in", 196);
            Msg(246);
            LinkLabel codeLink = Link("Prefer a login code by email?", 282);
            LinkLabel forgot = Link("Forgot your password?", 308);
            LinkLabel signup = Link("New here? Create a free account", 334);

            // The two-factor code field is null here; the server's Needs2fa answer leads to
            // ShowLogin2fa, which calls this method again with a code box.
            btn.Click += (s, e) => DoPasswordLogin(btn, email.Text.Trim(), pass.Text, null);
            codeLink.LinkClicked += (s, e) => { _mode = "code"; Render(); };
            forgot.LinkClicked += (s, e) => { _mode = "forgot"; Render(); };
            signup.LinkClicked += (s, e) => { _mode = "signup"; Render(); };
            AcceptOn(email, btn); AcceptOn(pass, btn);
        }

        private void RenderSignup()
        {
            Sub("Create your free account", 42);
            TextBox email = Field("Email", 78);
            TextBox pass = Field("Password (min 8 characters)", 130, true);
            TextBox name = Field("Name / firm (optional)", 182);
            TextBox phone = Field("Phone (optional)", 234);
            Button btn = Primary("Create account", 300);
            Msg(350);
            LinkLabel login = Link("Already have an account? Log in", 384);

            // The box values are read on the UI thread inside the click handler, and only the
            // strings reach the pool thread through the closure.
            btn.Click += (s, e) => { string em = email.Text.Trim(), pw = pass.Text, nm = name.Text.Trim(), ph = phone.Text.Trim(); RunAuth(btn, () => AuthClient.Signup(em, pw, nm, ph)); };
            login.LinkClicked += (s, e) => { _mode = "login"; Render(); };
        }

        private void RenderCode()
        {
            Sub("Log in with an email code", 42);
            TextBox email = Field("Email", 84);
            Button send = Primary("Send me a code", 138);
            Msg(192);
            Link("Back to password login", 230).LinkClicked += (s, e) => { _mode = "login"; Render(); };

            send.Click += (s, e) =>
            {
                string em = email.Text.Trim();
                if (em.Length == 0) { Say("Enter your email."); return; }
                send.Enabled = false;
                Say("Sending…", false);
                // On success the card is replaced by the code-entry step. On failure the error is
                // shown and Send is enabled again, so the user can retry.
                RequestOtp(em, () => ShowCodeStep(em), m => { Say(m); send.Enabled = true; });
            };
            AcceptOn(email, send);
            email.Focus();
        }

        private void ShowCodeStep(string em)
        {
            // Clears the card the way Render does but leaves _mode unchanged, so this step is
            // reached only through a successful RequestOtp and not through Render.
            StopOtpTimer();
            while (_card.Controls.Count > 0) _card.Controls[0].Dispose();
            AddLogo();
            Sub("Enter the code we emailed", 42);
            SubMuted("Sent to " + em, 72);
            TextBox code = Field("6-digit code", 102);
            code.MaxLength = 6;
            // Empty label that StartCountdown fills with the remaining time.
            Label exp = SubMuted("", 160);
            Button btn = Primary("Verify & log in", 190);
            Msg(244);
            LinkLabel resend = Link("Resend code", 284);
            LinkLabel change = Link("Use a different email", 312);

            btn.Click += (s, e) => { string c = code.Text.Trim(); RunAuth(btn, () => AuthClient.VerifyCode(em, c)); };
            // Setting _mode to "code" and rendering goes back to the email request screen.
            change.LinkClicked += (s, e) => { _mode = "code"; Render(); };
            resend.LinkClicked += (s, e) =>
            {
                Say("Sending…", false);
                // A new code restarts the ten-minute countdown and enables Verify again if it had
                // expired.
                RequestOtp(em, () => { StartCountdown(exp, btn); Say("New code sent.", false); }, m => Say(m));
            };
            AcceptOn(code, btn);
            code.Focus();
            // Starts the countdown only after the controls exist, because the timer writes to exp
            // and enables btn.
            StartCountdown(exp, btn);
        }

        private void StartCountdown(Label exp, Button verifyBtn)
        {
            StopOtpTimer();
            verifyBtn.Enabled = true;
            // 600 seconds is ten minutes; the label is filled right away so it shows 10:00 before
            // the first tick.
            _otpLeft = 600;
            UpdateCountdown(exp);
            // This is a Windows Forms timer, so Tick runs on the UI thread and can touch the label
            // directly.
            _otpTimer = new Timer { Interval = 1000 };
            _otpTimer.Tick += (s, e) =>
            {
                _otpLeft--;
                // At zero the timer is disposed, the label turns red and Verify is disabled until
                // Resend succeeds.
                if (_otpLeft <= 0)
                {
                    StopOtpTimer();
                    exp.ForeColor = bravilio.Brand.Red;
                    exp.Text = "Code expired — tap Resend code.";
                    verifyBtn.Enabled = false;
                    return;
                }
                UpdateCountdown(exp);
            };
            _otpTimer.Start();
        }

        private void UpdateCountdown(Label exp)
        {
            int m = _otpLeft / 60;
            int sec = _otpLeft % 60;
            exp.ForeColor = bravilio.Brand.Muted;
            // Minutes are unpadded and seconds are padded to two digits, so 65 seconds shows as
            // 1:05.
            exp.Text = "Code expires in " + m + ":" + sec.ToString("00");
        }

        private void RequestOtp(string em, Action onOk, Action<string> onErr)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string msg;
                bool ok = AuthClient.RequestCode(em, out msg);
                // BeginInvoke moves the callback to the UI thread. If the control's handle is gone
                // by then, the exception is swallowed and neither callback runs.
                try { BeginInvoke((Action)(() => { if (ok) onOk(); else onErr(msg); })); } catch { }
            });
        }

        private Label SubMuted(string text, int y)
        {
            Label l = new Label { Text = text, Location = new Point(Z(2), Z(y)), AutoSize = true, Font = F(9f), ForeColor = bravilio.Brand.Muted };
            _card.Controls.Add(l);
            return l;
        }

        private void RenderForgot()
        {
            Sub("Reset your password", 42);
            TextBox email = Field("Email", 78);
            // Narrowed to 264 so the Send code button fits beside it at x = 274, on the same row
            // as the box.
            email.Width = Z(264);
            Button send = Secondary("Send code", 274, 100);
            TextBox code = Field("6-digit code", 136);
            TextBox pass = Field("New password (min 8)", 188, true);
            Button btn = Primary("Reset & log in", 252);
            Msg(302);
            LinkLabel back = Link("Back to login", 338);

            send.Click += (s, e) => SendCode(email, send);
            btn.Click += (s, e) => { string em = email.Text.Trim(), c = code.Text.Trim(), pw = pass.Text; RunAuth(btn, () => AuthClient.ResetPassword(em, c, pw)); };
            back.LinkClicked += (s, e) => { _mode = "login"; Render(); };
        }

        private void SendCode(TextBox email, Button send)
        {
            string em = email.Text.Trim();
            send.Enabled = false;
            Say("Sending…", false);
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string msg;
                bool ok = AuthClient.RequestCode(em, out msg);
                // The server's message shows green when the request succeeded and red when it
                // failed. Send is enabled again either way.
                try { BeginInvoke((Action)(() => { Say(msg, !ok); send.Enabled = true; })); } catch { }
            });
        }

        private void AcceptOn(TextBox tb, Button btn)
        {
            // Enter clicks the given button, and SuppressKeyPress keeps the key from also reaching
            // the text box.
            tb.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; btn.PerformClick(); } };
        }

        private void DoPasswordLogin(Button btn, string email, string password, TextBox codeField)
        {
            if (email.Length == 0) { Say("Enter your email."); return; }
            btn.Enabled = false;
            Say("Please wait…", false);
            // The code is read here on the UI thread, because the pool thread must not touch the
            // text box.
            string code = codeField != null ? codeField.Text.Trim() : null;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                AuthResult r = AuthClient.Login(email, password, code);
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        btn.Enabled = true;
                        if (r.Ok) { if (OnLoggedIn != null) OnLoggedIn(); }
                        else if (r.Needs2fa) ShowLogin2fa(email, password);
                        else Say(r.Error ?? "Something went wrong.");
                    }));
                }
                catch { }
            });
        }

        private void ShowLogin2fa(string email, string password)
        {
            StopOtpTimer();
            while (_card.Controls.Count > 0) _card.Controls[0].Dispose();
            AddLogo();
            Sub("Two-factor authentication", 42);
            SubMuted("Enter the 6-digit code from your authenticator app.", 72);
            TextBox code = Field("Authenticator code", 104);
            code.MaxLength = 6;
            Button btn = Primary("Verify & log in", 170);
            Msg(222);
            LinkLabel back = Link("Back to login", 262);
            back.LinkClicked += (s, e) => { _mode = "login"; Render(); };
            // Each attempt resends the saved email and password together with the code through
            // DoPasswordLogin.
            btn.Click += (s, e) => DoPasswordLogin(btn, email, password, code);
            AcceptOn(code, btn);
            code.Focus();
        }

        /// <summary>
        /// The call runs on a pool thread, so callers read their boxes on the UI thread and hand it
        /// only the values.
        /// </summary>
        private void RunAuth(Button btn, Func<AuthResult> call)
        {
            // The button stays disabled until the result is marshalled back, so repeat clicks
            // cannot start a second request meanwhile.
            btn.Enabled = false;
            Say("Please wait…", false);
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                AuthResult r = call();
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        btn.Enabled = true;
                        if (r.Ok) { if (OnLoggedIn != null) OnLoggedIn(); }
                        else Say(r.Error ?? "Something went wrong.");
                    }));
                }
                catch { }
            });
        }
    }
}
