/*
 * A WinForms window that links this PC to an account by walking through a dashboard, sign-in, an
 * optional two-factor step, naming, authenticator QR setup and a confirmation step. Each screen is
 * drawn by clearing one content panel and setting its Tag to the screen's name. A UI timer calls
 * RefreshStatus, which queries HostCtl on a worker thread and redraws only while the dashboard is
 * showing. Broker calls run through Task.Run, and their results return to the UI thread by await
 * or BeginInvoke. Session fields pass data forward in a fixed order: sign-in or 2FA sets token and
 * accountId, DoRegister sets the device fields, and DoConfirm persists them and then clears token,
 * device token and otpauth.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SydeVex
{
    /// <summary>
    /// Sign in -> name -> QR -> done, on a single window that swaps its content
    /// panel. Networking runs in a task and
    /// marshals back to the UI thread via BeginInvoke.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Shared by every screen, so these fonts are not rebuilt on each redraw.
        /// </summary>
        private static readonly Font TitleFont = new Font("Segoe UI", 15f, FontStyle.Bold);
        private static readonly Font BodyFont = new Font("Segoe UI", 9.5f);
        private static readonly Color Bg = Color.FromArgb(246, 247, 249);

        /// <summary>
        /// The only panel whose children change. Its Tag holds the current screen name
        /// ("dashboard", "signin", "2fa", "naming", "qr" or "working"), and RefreshStatus reads it
        /// to decide whether to redraw.
        /// </summary>
        private readonly Panel content = new Panel();
        private readonly Label statusLine = new Label();
        /// <summary>
        /// A WinForms Timer, so Tick fires on the UI thread. The background work happens inside
        /// RefreshStatus.
        /// </summary>
        private readonly Timer poll = new Timer();

        // session state
        private string token = "", accountId = "", pending = "", pendingDeviceId = "", otpauth = "";
        /// <summary>
        /// Starts as the machine name and prefills the naming field. DoRegister overwrites it with
        /// the trimmed text the user typed.
        /// </summary>
        private string computerName = Environment.MachineName;
        /// <summary>
        /// Kept from DoSignIn because DoTwoFactor must send the email back together with the
        /// pending value.
        /// </summary>
        private string pendingEmail = "";
        /// <summary>
        /// The device token from registration, held only until DoConfirm passes it to WriteFabric
        /// and then blanks it.
        /// </summary>
        private string deviceTokenScratch = "";
        /// <summary>
        /// These status flags are written only inside RefreshStatus's BeginInvoke callback. Before
        /// the first check returns they are false, so the dashboard first reads "Not registered".
        /// </summary>
        private bool registered;
        private bool relayRunning, agentRunning;
        /// <summary>
        /// Can be null. The dashboard shows "registered" in its place.
        /// </summary>
        private string deviceName;

        // input controls captured from the current content panel
        private TextBox tbEmail, tbPassword, tbCode, tbName, tbConfirm;

        public MainForm()
        {
            Text = "SydeVex";
            ClientSize = new Size(460, 560);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;

            // Fixed-size header holding the app title, with a 1 px grey rule docked beneath it.
            var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            var title = new Label { Text = "SydeVex", Font = TitleFont, AutoSize = true, Location = new Point(18, 14) };
            header.Controls.Add(title);
            var rule = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(225, 227, 230) };

            content.Dock = DockStyle.Fill;
            content.Padding = new Padding(18);
            content.BackColor = Color.White;

            // Docking is laid out from the last-added control back to the first. The header
            // therefore docks top first, the rule goes under it, and content fills what is left.
            Controls.Add(content);
            Controls.Add(rule);
            Controls.Add(header);

            // Polls every 4000 ms. RefreshStatus is also called directly below, so the first check
            // does not wait for the first tick.
            poll.Interval = 4000;
            poll.Tick += (s, e) => RefreshStatus();
            poll.Start();

            RefreshStatus();
            // Draws at once with the default false flags. The background check then redraws it
            // with real values.
            ShowDashboard();
        }

        // ---------- status (background) ----------
        private void RefreshStatus()
        {
            // All four HostCtl queries run on a pool thread, so a slow registry or task query does
            // not freeze the window.
            Task.Run(() =>
            {
                bool reg = HostCtl.IsRegistered();
                string name = HostCtl.RegisteredName();
                bool relay = HostCtl.TaskRunning("SydeVexRelay");
                bool agent = HostCtl.TaskRunning("SydeVexAgent");
                try
                {
                    // BeginInvoke throws when the window handle doesn't exist, for example after
                    // the form has closed. The empty catch drops that one refresh.
                    BeginInvoke((Action)(() =>
                    {
                        registered = reg;
                        deviceName = name;
                        relayRunning = relay;
                        agentRunning = agent;
                        // Redraws only on the dashboard, so a periodic refresh never wipes a form
                        // the user is typing into.
                        if (content.Tag as string == "dashboard") ShowDashboard();
                    }));
                }
                catch { }
            });
        }

        // ---------- screen: dashboard ----------
        private void ShowDashboard()
        {
            content.Tag = "dashboard";
            content.SuspendLayout();
            // Disposing a control removes it from the collection, so the loop walks backward to
            // keep the remaining indices valid.
            for (int i = content.Controls.Count - 1; i >= 0; i--) content.Controls[i].Dispose();
            content.Controls.Clear();
            int y = 6;

            // "Online" needs all three flags. For example, registered with the relay running but
            // the agent stopped gives an amber dot and the "needs the agent running" text.
            bool online = registered && relayRunning && agentRunning;
            AddDot(10, y + 4, online ? Color.SeaGreen : (registered ? Color.DarkOrange : Color.Gray));
            var sub = new Label
            {
                Text = !registered ? "Not registered"
                     : (online ? "Online & ready" : "Registered — needs the agent running"),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(28, y)
            };
            content.Controls.Add(sub);
            y += 40;

            if (!registered)
            {
                content.Controls.Add(new Label
                {
                    Text = "This PC isn't linked to an account yet.",
                    Font = BodyFont, ForeColor = Color.DimGray, AutoSize = true,
                    Location = new Point(10, y)
                });
                y += 34;
                // "&&" shows one literal ampersand, because a single & would mark a keyboard
                // mnemonic.
                var reg = PrimaryButton("Sign in && register this computer", 10, y, 420);
                reg.Click += (s, e) => ShowSignIn();
                content.Controls.Add(reg);
            }
            else
            {
                y = Row(y, "This computer", deviceName ?? "registered", null, null);
                // The Start button appears only when either task is stopped. Clicking it runs
                // StartTasks on a worker, then marshals RefreshStatus back, which updates the
                // dashboard when its own check finishes.
                y = StatusRow(y, "Background agent", agentRunning && relayRunning, agentRunning && relayRunning ? "running" : "stopped",
                    agentRunning && relayRunning ? null : "Start",
                    () => { Task.Run(() => HostCtl.StartTasks()).ContinueWith(t => { try { BeginInvoke((Action)(RefreshStatus)); } catch { } }); });

                var note = new Label
                {
                    Text = "The agent runs in the background and starts with Windows.",
                    Font = new Font("Segoe UI", 8.5f), ForeColor = Color.Gray, AutoSize = true,
                    Location = new Point(10, y)
                };
                content.Controls.Add(note);
                y += 30;

                // The action buttons sit at a fixed y of 470 near the bottom, whatever the running
                // y above them reached.
                var re = new Button { Text = "Re-register", Location = new Point(10, 470), Size = new Size(110, 30), FlatStyle = FlatStyle.System };
                re.Click += (s, e) => ShowSignIn();
                content.Controls.Add(re);
                var up = new Button { Text = "Update", Location = new Point(128, 470), Size = new Size(100, 30), FlatStyle = FlatStyle.System };
                up.Click += (s, e) => DoUpdate();
                content.Controls.Add(up);
                var un = new Button { Text = "Uninstall", Location = new Point(330, 470), Size = new Size(110, 30), FlatStyle = FlatStyle.System, ForeColor = Color.Firebrick };
                un.Click += (s, e) => ConfirmUninstall();
                content.Controls.Add(un);
            }
            content.ResumeLayout();
        }

        // Download the latest installer in the background, then run it.
        private void DoUpdate()
        {
            // Replacing the dashboard with the working screen removes its buttons while the
            // download runs.
            ShowWorking("Downloading the latest version…");
            Task.Run(() => HostCtl.DownloadInstaller()).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        var path = t.Result;
                        // The dashboard is redrawn before the banner, because Banner adds its
                        // label to whatever screen is current.
                        ShowDashboard();
                        // A null or empty path from DownloadInstaller is treated as a failed
                        // download.
                        if (string.IsNullOrEmpty(path))
                        {
                            Warn("Update download failed - check your connection and try again.");
                            return;
                        }
                        HostCtl.RunInstaller(path);
                        Info("The installer opened - follow its prompts to finish updating.");
                    }));
                }
                catch { }
            });
        }

        private void ConfirmUninstall()
        {
            var dr = MessageBox.Show("Remove SydeVex from this PC?\r\n\r\nStops the background agent, unlinks this computer, and clears its setup so a future install starts fresh.",
                "Uninstall SydeVex", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (dr != DialogResult.OK) return;
            ShowWorking("Removing SydeVex…");
            // The continuation runs whether Uninstall completed or threw, so the app exits in both
            // cases.
            Task.Run(() => HostCtl.Uninstall()).ContinueWith(t => { try { BeginInvoke((Action)(() => Application.Exit())); } catch { } });
        }

        // ---------- screen: sign in ----------
        private void ShowSignIn()
        {
            content.Tag = "signin";
            content.Controls.Clear();
            // Header2 uses the top ~60 px. Fields start at y 96 because Field draws its caption 18
            // px above the box.
            Header2("Sign in", "Use the same email and password as portal.example.");

            tbEmail = Field("Email", 96);
            tbPassword = Field("Password", 150);
            tbPassword.UseSystemPasswordChar = true;

            var go = PrimaryButton("Continue", 240, 210, 200);
            // An async lambda event handler. DoSignIn swaps screens itself on every path, so the
            // handler has nothing to do afterward.
            go.Click += async (s, e) => await DoSignIn();
            var back = BackButton(10, 210);
            back.Click += (s, e) => ShowDashboard();
            content.Controls.Add(go);
            content.Controls.Add(back);
            tbEmail.Focus();
        }

        private async Task DoSignIn()
        {
            // The email is trimmed but the password is sent exactly as typed.
            var email = tbEmail.Text.Trim();
            var pw = tbPassword.Text;
            if (email.Length == 0 || pw.Length == 0) { Warn("Enter your email and password."); return; }
            ShowWorking("Signing in…");
            string url = Broker.BrokerUrl.TrimEnd('/') + "/login";
            // No bearer token is sent at this step.
            var resp = await Task.Run(() => Broker.Post(url, Dict("email", email, "password", pw), null));
            // Rebuilding the form creates new, empty text boxes, so the user retypes both fields
            // after 401 or 429.
            if (resp.Status == 401) { ShowSignIn(); Warn("Email or password not accepted."); return; }
            if (resp.Status == 429) { ShowSignIn(); Warn("Too many attempts — locked briefly. Wait, then retry."); return; }
            var tok = resp.Str("token");
            // A token in the reply means no second factor is required, so the flow skips straight
            // to naming.
            if (tok.Length > 0) { token = tok; accountId = resp.Str("accountId"); ShowNaming(); return; }
            // The server's pending value is stored and sent back with the code in DoTwoFactor.
            if (resp.Bool("need2fa")) { pending = resp.Str("pending"); pendingEmail = email; ShowTwoFactor(); return; }
            ShowSignIn();
            // Status 0 is taken to mean no HTTP response at all, and any other unhandled status
            // gets the generic message.
            Warn(resp.Status == 0 ? "Couldn't reach the server. Check your connection." : "Unexpected response. Try again.");
        }

        // ---------- screen: 2FA ----------
        private void ShowTwoFactor()
        {
            content.Tag = "2fa";
            content.Controls.Clear();
            Header2("Two-factor code", "Enter the 6-digit code from your account's authenticator.");
            tbCode = Field("000000", 96);
            var go = PrimaryButton("Continue", 240, 160, 200);
            go.Click += async (s, e) => await DoTwoFactor();
            var back = BackButton(10, 160);
            back.Click += (s, e) => ShowDashboard();
            content.Controls.Add(go);
            content.Controls.Add(back);
            tbCode.Focus();
        }

        private async Task DoTwoFactor()
        {
            var code = tbCode.Text.Trim();
            // Only the length is checked here. "12345" is rejected, while "1234567" or non-digits
            // are left for the server to judge.
            if (code.Length < 6) { Warn("Enter the 6-digit code."); return; }
            ShowWorking("Checking code…");
            string url = Broker.BrokerUrl.TrimEnd('/') + "/login/totp";
            var resp = await Task.Run(() => Broker.Post(url, Dict("email", pendingEmail, "pending", pending, "code", code), null));
            var tok = resp.Str("token");
            if (tok.Length > 0) { token = tok; accountId = resp.Str("accountId"); ShowNaming(); return; }
            // Any reply without a token shows the same message, including a failed connection.
            ShowTwoFactor();
            Warn("That code was not accepted.");
        }

        // ---------- screen: naming ----------
        private void ShowNaming()
        {
            content.Tag = "naming";
            content.Controls.Clear();
            Header2("Name this computer", "You'll pick it by this name when you connect.");
            tbName = Field("Computer name", 96);
            // Prefilled with the last name used, so returning here after a failed registration
            // keeps the user's edit.
            tbName.Text = computerName;
            var go = PrimaryButton("Register", 240, 160, 200);
            go.Click += async (s, e) => await DoRegister();
            var back = BackButton(10, 160);
            back.Click += (s, e) => ShowDashboard();
            content.Controls.Add(go);
            content.Controls.Add(back);
            tbName.Focus();
        }

        private async Task DoRegister()
        {
            // Stored before the empty check, so a blank entry also blanks the remembered name.
            computerName = tbName.Text.Trim();
            if (computerName.Length == 0) { Warn("Give this computer a name."); return; }
            ShowWorking("Registering this computer…");
            // accountId is URL-escaped into the query, and the sign-in token goes as Post's third
            // argument.
            string url = Broker.BrokerUrl.TrimEnd('/') + "/device/register?account=" + Uri.EscapeDataString(accountId);
            var body = new Dictionary<string, object>();
            body["name"] = computerName;
            body["platform"] = "windows";
            // Post takes object values, which lets this string array sit alongside plain strings
            // in the body.
            body["capabilities"] = new[] { "screen", "input", "clipboard" };
            var r = await Task.Run(() => Broker.Post(url, body, token));
            // Success needs both status 200 and a non-empty deviceToken. On failure, the server's
            // "error" text is shown when present.
            if (r.Status != 200 || r.Str("deviceToken").Length == 0)
            {
                ShowNaming();
                Warn(r.Str("error").Length > 0 ? r.Str("error") : "Could not register this computer.");
                return;
            }
            pendingDeviceId = r.Str("deviceId");
            var da = r.Obj("deviceAuth");
            // otpauth comes from the nested deviceAuth object. A missing object, key or null value
            // leaves it as an empty string.
            otpauth = (da != null && da.ContainsKey("otpauth") && da["otpauth"] != null) ? da["otpauth"].ToString() : "";
            deviceTokenScratch = r.Str("deviceToken");
            ShowQr();
        }

        // ---------- screen: QR ----------
        private void ShowQr()
        {
            content.Tag = "qr";
            content.Controls.Clear();
            Header2("Set up this computer's code", "Scan this with Google Authenticator (or any authenticator app).");

            var pic = new PictureBox { Location = new Point(120, 90), Size = new Size(200, 200), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
            content.Controls.Add(pic);

            // Fallback: if the QR image cant be generated, show the raw otpauth
            // URI (type it into the authenticator manually) instead of a broken picture.
            var keyBox = new TextBox { Location = new Point(10, 296), Size = new Size(430, 22), ReadOnly = true, Font = new Font("Consolas", 8f), Visible = false };
            content.Controls.Add(keyBox);
            // The QR is built on a worker. If MakeQr returns null, the raw otpauth text is shown
            // instead; BringToFront lifts the box over the label at y 300, which it overlaps.
            Task.Run(() => HostCtl.MakeQr(otpauth)).ContinueWith(t => { try { BeginInvoke((Action)(() => { if (t.Result != null) pic.Image = t.Result; else { keyBox.Text = otpauth; keyBox.Visible = true; keyBox.BringToFront(); } })); } catch { } });

            // Placed just under the 200 px picture, which spans y 90 to 290.
            content.Controls.Add(new Label { Text = "Then type the 6-digit code it shows:", Font = BodyFont, AutoSize = true, Location = new Point(10, 300) });
            tbConfirm = new TextBox { Location = new Point(10, 324), Size = new Size(140, 24), Font = new Font("Segoe UI", 11f) };
            content.Controls.Add(tbConfirm);
            var go = PrimaryButton("Confirm && finish", 240, 322, 200);
            go.Click += async (s, e) => await DoConfirm();
            var back = BackButton(10, 470);
            back.Click += (s, e) => ShowDashboard();
            content.Controls.Add(back);
            content.Controls.Add(go);
            tbConfirm.Focus();
        }

        private async Task DoConfirm()
        {
            var code = tbConfirm.Text.Trim();
            // Uses the same length-only check as the 2FA screen.
            if (code.Length < 6) { Warn("Enter the 6-digit code your authenticator shows."); return; }
            ShowWorking("Confirming…");
            string url = Broker.BrokerUrl.TrimEnd('/') + "/device/verify-code?account=" + Uri.EscapeDataString(accountId);
            var r = await Task.Run(() => Broker.Post(url,
                Dict("deviceId", pendingDeviceId, "code", code), token));
            // ShowQr rebuilds the screen from the same otpauth, since it is not cleared until
            // success.
            if (!r.Bool("ok")) { ShowQr(); Warn("That code didn't match. Make sure you scanned THIS computer's QR."); return; }

            try
            {
                // Called on the UI thread. If it throws, the server already holds the device,
                // which is why the message tells the user to remove it on the website.
                HostCtl.WriteFabric(pendingDeviceId, deviceTokenScratch,
                    accountId, computerName);
            }
            catch (Exception ex)
            {
                ShowDashboard();
                Warn("Registered, but saving the config failed (" + ex.Message + "). Remove this device on the website and try again.");
                return;
            }
            // The tasks are started and awaited before the secrets below are cleared.
            await Task.Run(() => HostCtl.StartTasks());

            // Clear sign-in secrets out of memory now that they're persisted.
            token = "";
            deviceTokenScratch = "";
            otpauth = "";
            // RefreshStatus fills the flags in later. The ShowDashboard that follows draws at once
            // with the old values and is redrawn when the check lands.
            RefreshStatus();
            ShowDashboard();
            Info("This PC is registered and the agent is starting.");
        }

        // ---------- helpers ----------
        private void ShowWorking(string msg)
        {
            // The "working" tag keeps RefreshStatus from redrawing over a screen with a request in
            // flight.
            content.Tag = "working";
            content.Controls.Clear();
            content.Controls.Add(new Label { Text = msg, Font = new Font("Segoe UI", 11f), AutoSize = true, Location = new Point(20, 40) });
        }
        private void Header2(string title, string sub)
        {
            content.Controls.Add(new Label { Text = title, Font = new Font("Segoe UI", 14f, FontStyle.Bold), AutoSize = true, Location = new Point(10, 6) });
            content.Controls.Add(new Label { Text = sub, Font = BodyFont, ForeColor = Color.DimGray, AutoSize = true, MaximumSize = new Size(430, 0), Location = new Point(10, 40) });
        }
        private TextBox Field(string label, int y)
        {
            // The caption sits 18 px above the box at y; callers space fields about 54 px apart to
            // fit both.
            content.Controls.Add(new Label { Text = label, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.Gray, AutoSize = true, Location = new Point(10, y - 18) });
            var tb = new TextBox { Location = new Point(10, y), Size = new Size(430, 26), Font = new Font("Segoe UI", 11f) };
            content.Controls.Add(tb);
            return tb;
        }
        private Button PrimaryButton(string text, int x, int y, int w)
        {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 34), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            // Removing the flat border leaves a plain blue block.
            b.FlatAppearance.BorderSize = 0;
            return b;
        }
        private Button BackButton(int x, int y)
        {
            return new Button { Text = "Back", Location = new Point(x, y), Size = new Size(90, 34), FlatStyle = FlatStyle.System };
        }
        // Green / amber status indicator (a small filled circle).
        private void AddDot(int x, int y, Color c)
        {
            var p = new Panel { Location = new Point(x, y), Size = new Size(12, 12), BackColor = c };
            // The panel is white and the ellipse is painted in the captured colour, so only a
            // round dot shows instead of a square.
            p.Paint += (s, e) => { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (var br = new SolidBrush(c)) e.Graphics.FillEllipse(br, 0, 0, 11, 11); };
            p.BackColor = Color.White;
            content.Controls.Add(p);
        }
        // Dashboard key/value row.
        private int Row(int y, string label, string value, string btn, Action onClick)
        {
            content.Controls.Add(new Label { Text = label, Font = BodyFont, AutoSize = true, Location = new Point(10, y) });
            content.Controls.Add(new Label { Text = value, Font = BodyFont, ForeColor = Color.DimGray, AutoSize = true, Location = new Point(180, y) });
            // Each row advances y by 30. The btn and onClick parameters don't affect the output.
            return y + 30;
        }
        // Dashboard status row with an OK / attention dot and an optional action button.
        private int StatusRow(int y, string label, bool ok, string state, string btn, Action onClick)
        {
            // A text mark, not a dot: "OK" in green when ok is true, "!" in amber otherwise.
            var dot = new Label { Text = ok ? "OK" : "!", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = ok ? Color.SeaGreen : Color.DarkOrange, AutoSize = true, Location = new Point(10, y + 1) };
            var name = new Label { Text = label, Font = BodyFont, AutoSize = true, Location = new Point(34, y + 1) };
            var st = new Label { Text = state, Font = BodyFont, ForeColor = Color.DimGray, AutoSize = true, Location = new Point(300, y + 1) };
            content.Controls.Add(dot); content.Controls.Add(name); content.Controls.Add(st);
            // The button is added only when both a label and a callback are given. The dashboard
            // passes a null label while both tasks run.
            if (btn != null && onClick != null)
            {
                var b = new Button { Text = btn, Location = new Point(360, y - 3), Size = new Size(80, 26), FlatStyle = FlatStyle.System };
                b.Click += (s, e) => onClick();
                content.Controls.Add(b);
            }
            // Status rows advance y by 34, slightly more than Row, to make room for the button.
            return y + 34;
        }
        private static Dictionary<string, object> Dict(params string[] kv)
        {
            var d = new Dictionary<string, object>();
            // Reads arguments as key/value pairs. A trailing unpaired key is dropped and a
            // repeated key keeps its last value, so Dict("a","1","b") gives {a:"1"}.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }
        private void Warn(string msg)
        {
            // Amber background with dark brown text for problems.
            Banner(msg, Color.FromArgb(255, 244, 229), Color.FromArgb(120, 53, 15));
        }
        private void Info(string msg)
        {
            // Green background with dark green text for success messages.
            Banner(msg, Color.FromArgb(230, 244, 234), Color.FromArgb(20, 83, 45));
        }
        private void Banner(string msg, Color bg, Color fg)
        {
            // A fixed spot at y 420, above the bottom buttons at 470. Because it belongs to the
            // current content panel, the next screen change removes it.
            var bannerLabel = new Label { Text = msg, Font = BodyFont, ForeColor = fg, BackColor = bg, AutoSize = false, Size = new Size(430, 40),
                Location = new Point(10, 420), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0) };
            content.Controls.Add(bannerLabel);
            // Brought to the front so it draws over any control it overlaps. A second banner lands
            // in the same spot on top of the first.
            bannerLabel.BringToFront();
        }
    }
}
