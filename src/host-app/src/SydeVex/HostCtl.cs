/*
 * Keeps this computer's side of a registration: WriteFabric saves the device identity as JSON
 * under DataDir, and ReadFabric, behind IsRegistered and RegisteredName, reads it back. The
 * agent's two scheduled tasks are queried, run, ended and deleted through the schtasks command,
 * whose standard output Schtasks returns. TaskRunning, MakeQr, DownloadInstaller and the fabric
 * readers turn failures into false or null; WriteFabric, StartTasks, Uninstall and RunInstaller
 * let exceptions through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using QRCoder;

namespace SydeVex
{
    /// <summary>
    /// This computer's side: the saved registration (fabric.json), the agent's
    /// scheduled tasks, the QR code, update and uninstall.
    /// </summary>
    public static class HostCtl
    {
        /// <summary>
        /// Tests reassign it to a scratch folder; Uninstall deletes this whole folder recursively.
        /// </summary>
        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SydeVex");
        private static readonly string[] TaskNames = { "SydeVexRelay", "SydeVexAgent" };

        private static string FabricPath { get { return Path.Combine(DataDir, "fabric.json"); } }

        public static void WriteFabric(string deviceId, string deviceToken, string accountId, string name)
        {
            Directory.CreateDirectory(DataDir);
            var fabric = new Dictionary<string, object>();
            fabric["deviceId"] = deviceId;
            fabric["deviceToken"] = deviceToken;
            fabric["accountId"] = accountId;
            fabric["name"] = name;
            // Replaces any earlier registration; the keys go in this order, which the tests check
            // when they read the file back.
            File.WriteAllText(FabricPath, new JavaScriptSerializer().Serialize(fabric));
        }

        // The saved registration; null when there is none (or it can't be read).
        private static Dictionary<string, object> ReadFabric()
        {
            try
            {
                var f = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FabricPath)) as Dictionary<string, object>;
                object tok;
                // A file that parses but lacks a non-empty string deviceToken, for example
                // {"deviceToken":""}, counts as no registration.
                return f != null && f.TryGetValue("deviceToken", out tok) && !string.IsNullOrEmpty(tok as string) ? f : null;
            }
            catch (Exception) { return null; }
        }

        public static bool IsRegistered() { return ReadFabric() != null; }

        public static string RegisteredName()
        {
            var f = ReadFabric();
            object name;
            return f != null && f.TryGetValue("name", out name) ? name as string : null;
        }

        // Runs on the status poll: a missing task, or a missing schtasks, is "not running".
        public static bool TaskRunning(string name)
        {
            // Looks for the quoted status field "Running" in the header-less CSV row.
            try { return Schtasks("/Query /TN " + name + " /FO CSV /NH").Contains("\"Running\""); }
            catch (Exception) { return false; }
        }

        public static void StartTasks()
        {
            foreach (var name in TaskNames) Schtasks("/Run /TN " + name);
        }

        public static void Uninstall()
        {
            foreach (var name in TaskNames)
            {
                // Each task is ended before it is deleted. Exit codes aren't checked, so a task
                // that is already gone doesn't stop the rest.
                Schtasks("/End /TN " + name);
                Schtasks("/Delete /TN " + name + " /F");
            }
            if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        }

        private static string Schtasks(string args)
        {
            var psi = new ProcessStartInfo("schtasks", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child while this thread waits.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        // The QR code of an otpauth URI; null when it can't be made.
        public static Bitmap MakeQr(string text)
        {
            try
            {
                // ECC level M at 8 pixels per module; the generator and data are disposed, and the
                // returned bitmap belongs to the caller.
                using (var generator = new QRCodeGenerator())
                using (var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
                using (var qr = new QRCode(data))
                    return qr.GetGraphic(8);
            }
            catch (Exception) { return null; }
        }

        // Downloads the latest installer into the temporary folder; null when that fails.
        public static string DownloadInstaller()
        {
            var path = Path.Combine(Path.GetTempPath(), "SydeVexSetup.exe");
            try
            {
                // Overwrites any earlier download at the same temp path. TrimEnd avoids a double
                // slash when BrokerUrl ends with one.
                using (var web = new WebClient()) web.DownloadFile(Broker.BrokerUrl.TrimEnd('/') + "/download/SydeVexSetup.exe", path);
                return path;
            }
            catch (Exception) { return null; }
        }

        public static void RunInstaller(string path)
        {
            Process.Start(path);
        }
    }
}
