/*
 * Drives MainForm end to end. Each test builds a fresh form, clicks buttons and fills text boxes
 * found by their visible text, then pumps Windows Forms messages until the expected text shows or
 * 20 seconds pass. Every test instance gets its own BrokerStandIn on a free local port with two
 * accounts, its own data and task folders, and a PATH led by the stubs folder. Broker.BrokerUrl,
 * HostCtl.DataDir and environment variables are process-wide, so the assembly attribute turns off
 * parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SydeVex.Stubs;
using Xunit;
using ZXing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeVex.Tests
{
    // Drives MainForm as a user would, against the broker stand-in and stubs/schtasks.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Given to the second account at setup, so the tests can compute that account's two-factor
        /// codes.
        /// </summary>
        private const string TwoFactorSecret = "JBFHX9CSUMMI2IFV";
        private readonly string scratch = Path.Combine(Path.GetTempPath(), "sydevex-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string tasksDir;
        private readonly BrokerStandIn broker;
        private MainForm form;

        /// <summary>
        /// xUnit makes a new instance per test, so each test starts with a new broker, port and
        /// empty scratch folders.
        /// </summary>
        public MainFormTests()
        {
            int port = FreePort();
            // Accounts take the form email:password[:secret]. The first gets id acct-1 and signs
            // in directly; the second has a secret and needs a two-factor code.
            broker = BrokerStandIn.Start(port, new[] { "alice@example.com:alice-pw", "bob@example.com:bob-pw:" + TwoFactorSecret });
            Broker.BrokerUrl = "http://127.0.0.1:" + port;
            HostCtl.DataDir = Path.Combine(scratch, "data");
            tasksDir = Path.Combine(scratch, "tasks");
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasksDir);
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Prepends the stubs folder, with a ':' separator, so the schtasks that HostCtl starts
            // resolves there first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Lets anything the form posts through SynchronizationContext run on this thread when
            // WaitUntil calls Application.DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            form?.Dispose();
            broker.Stop();
            if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        }

        [Fact]
        public void PasswordSignInRegistersThisComputerAndStartsTheAgent()
        {
            SignIn("alice@example.com", "alice-pw");
            WaitFor("Name this computer");
            Fill("Studio PC");
            Click("Register");
            WaitFor("Set up this computer's code");
            var qr = All(form).OfType<PictureBox>().Single();
            WaitUntil(() => qr.Image != null, "the QR code");
            var otpauth = new BarcodeReader().Decode((Bitmap)qr.Image).Text;
            Assert.StartsWith("otpauth://totp/SydeVex:Studio%20PC?secret=", otpauth);
            // Splitting on '=' and '&' puts the secret at index 1: "…?secret=ABC&issuer=SydeVex"
            // gives "…?secret", "ABC", "issuer", "SydeVex".
            Fill(BrokerStandIn.Totp(otpauth.Split('=', '&')[1], DateTime.UtcNow));
            // A double ampersand is how a WinForms button shows one literal &.
            Click("Confirm && finish");
            WaitFor("Online & ready");

            var fabric = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(HostCtl.DataDir, "fabric.json")));
            Assert.Equal(new[] { "deviceId", "deviceToken", "accountId", "name" }, fabric.Keys);
            Assert.Equal("acct-1", fabric["accountId"]);
            Assert.Equal("Studio PC", fabric["name"]);
            Assert.All(fabric.Values, v => Assert.NotEmpty((string)v));
            AssertTasksRunning();

            // Start disposes the form and opens a new one, which must read the saved registration.
            Start();   // a restart still shows the registration
            WaitFor("Studio PC");
            WaitFor("Online & ready");
        }

        [Fact]
        public void TwoFactorSignInReachesNaming()
        {
            SignIn("bob@example.com", "bob-pw");
            WaitFor("Two-factor code");
            Fill(BrokerStandIn.Totp(TwoFactorSecret, DateTime.UtcNow));
            Click("Continue");
            WaitFor("Name this computer");
        }

        [Fact]
        public void EachMistakeGivesItsWarning()
        {
            SignIn("", "");
            WaitFor("Enter your email and password.");
            Fill("bob@example.com", "bob-pw");
            Click("Continue");
            WaitFor("Two-factor code");
            Fill("000000");
            Click("Continue");
            WaitFor("That code was not accepted.");

            SignIn("alice@example.com", "alice-pw");
            WaitFor("Name this computer");
            // A name of only a space must be refused with the warning.
            Fill(" ");
            Click("Register");
            WaitFor("Give this computer a name.");
            Fill("Den PC");
            Click("Register");
            WaitFor("Set up this computer's code");
            Fill("000000");
            Click("Confirm && finish");
            WaitFor("That code didn't match.");

            SignIn("alice@example.com", "wrong");
            // The first wrong sign-in is failure 1, and passes 0 to 3 add failures 2 to 5. Pass 4
            // sends the right password, but five failures within the last minute already make the
            // broker answer 429.
            for (int i = 0; i < 5; i++)
            {
                WaitFor("Email or password not accepted.");
                Fill("alice@example.com", i < 4 ? "wrong" : "alice-pw");
                Click("Continue");
            }
            WaitFor("Too many attempts");

            // A port just freed by FreePort has no listener, so the sign-in can't connect.
            Broker.BrokerUrl = "http://127.0.0.1:" + FreePort();
            SignIn("alice@example.com", "alice-pw");
            WaitFor("Couldn't reach the server.");
        }

        [Fact]
        public void BrokerPostReadsTheBodyOfAnErrorReply()
        {
            var signIn = new Dictionary<string, object> { { "email", "alice@example.com" }, { "password", "alice-pw" } };
            var token = Broker.Post(Broker.BrokerUrl + "/login", signIn, null).Str("token");
            // The token belongs to acct-1 but the query names acct-2, so the broker answers 401
            // with a JSON error body.
            var other = Broker.Post(Broker.BrokerUrl + "/device/register?account=acct-2", new Dictionary<string, object> { { "name", "PC" } }, token);
            Assert.Equal(401, other.Status);
            Assert.Equal("Not signed in to this account.", other.Str("error"));
        }

        [Fact]
        public void StartButtonStartsAStoppedAgent()
        {
            // A registration written without running the tasks, so the form opens on its stopped
            // state.
            HostCtl.WriteFabric("device-1", "device-token", "acct-1", "Den PC");
            Start();
            WaitFor("Registered — needs the agent running");
            var stopped = All(form).Single(c => c.Text == "Registered — needs the agent running");
            Click("Start");
            WaitFor("Online & ready");
            Assert.True(stopped.IsDisposed);   // the redraw releases the old dashboard
            AssertTasksRunning();
        }

        [Fact]
        public void UpdateDownloadsAndOpensTheInstaller()
        {
            var downloaded = Path.Combine(Path.GetTempPath(), "SydeVexSetup.exe");
            // Removing an earlier download keeps a stale file from passing the byte comparison.
            File.Delete(downloaded);
            HostCtl.WriteFabric("device-1", "device-token", "acct-1", "Den PC");
            Start();
            WaitFor("Update");
            Click("Update");
            WaitFor("The installer opened");
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SydeVexSetup.exe")), File.ReadAllBytes(downloaded));

            // With the broker closed the download fails, and the form must show its failure text.
            broker.Stop();
            Click("Update");
            WaitFor("Update download failed");
        }

        [Fact]
        public void UninstallStopsAndRemovesTheTasksAndClearsTheRegistration()
        {
            HostCtl.WriteFabric("device-1", "device-token", "acct-1", "Den PC");
            HostCtl.StartTasks();
            Start();
            WaitFor("Online & ready");
            // Click blocks while a confirmation form is open. This Windows Forms timer still fires
            // inside that modal loop and presses OK on every other open form.
            var answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += (s, e) =>
            {
                foreach (var ok in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().SelectMany(All).OfType<Button>().Where(b => b.Text == "OK").ToList())
                    ok.PerformClick();
            };
            answer.Start();
            Click("Uninstall");
            answer.Stop();
            WaitUntil(() => form.IsDisposed || !form.Visible, "the program to close");
            Assert.False(Directory.Exists(HostCtl.DataDir));
            // The test expects no task files left after the /End and /Delete calls.
            Assert.Empty(Directory.GetFiles(tasksDir));
        }

        private void SignIn(string email, string password)
        {
            Start();
            Click("Sign in && register this computer");
            Fill(email, password);
            Click("Continue");
        }

        private void Start()
        {
            form?.Dispose();
            form = new MainForm();
            form.Show();
        }

        private void AssertTasksRunning()
        {
            Assert.Equal("Running", File.ReadAllText(Path.Combine(tasksDir, "SydeVexRelay")).Trim());
            Assert.Equal("Running", File.ReadAllText(Path.Combine(tasksDir, "SydeVexAgent")).Trim());
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth-first, parent before children, evaluated lazily each time it is enumerated.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        private void Click(string text)
        {
            // Presses the first button whose text matches exactly; First throws when there is
            // none.
            All(form).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        // Types into the screen's text boxes, in order.
        private void Fill(params string[] values)
        {
            // Read-only boxes are skipped and the rest go in control-tree order. Passing more
            // values than there are boxes throws.
            var boxes = All(form).OfType<TextBox>().Where(t => !t.ReadOnly).ToList();
            for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
        }

        private void WaitFor(string text)
        {
            // Matches a substring of any control's text, so text left on screen from an earlier
            // step also counts.
            WaitUntil(() => All(form).Any(c => c.Text.Contains(text)), "\"" + text + "\" on the screen");
        }

        // Pumps the form's messages until the condition holds.
        private static void WaitUntil(Func<bool> done, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                // Fails the test, naming what it waited for, once 20 seconds pass.
                Assert.True(DateTime.UtcNow < until, "waited in vain for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static int FreePort()
        {
            // Port 0 asks the system for a free port, which is released again for the caller to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
