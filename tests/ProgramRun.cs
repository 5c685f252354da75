/*
 * Test support for the jobs: runs Program.Main as the user starts it, on a thread of its own, and
 * answers each window that opens (message boxes, MessageForm, DownloadForm's dialogs, ...) with
 * the button named for the first key found in the window's caption or text. Also starts the
 * web-service stand-in (stubs/Services) on a free localhost port and points the settings at it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BRAROZO.Updates.Client.Tests
{
    internal static class ProgramRun
    {
        public static readonly string Folder = Functions.GetCurrentFolder(true);
        public static readonly string LogFile = Folder + "AutoUpdate.log";
        public static readonly string StartedLog = Folder + "started.log";

        /// <summary>
        /// The captions and texts of the windows seen by the last run, in the order they opened.
        /// </summary>
        public static readonly List<string> Seen = new List<string>();

        /// <summary>
        /// Runs Program.Main with args; answers pairs are (text in the window, button to click or
        /// box to tick).
        /// A window that no key matches is closed, and recorded, so a test never hangs on it.
        /// </summary>
        public static int Main(string[] answers, params string[] args)
        {
            File.Delete(LogFile);
            File.Delete(StartedLog);
            Seen.Clear();
            int returnCode = 0;
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                HashSet<Form> answered = new HashSet<Form>();
                timer.Interval = 300;
                timer.Tick += (sender, e) => Answer(answers, answered);
                timer.Start();
                try
                {
                    MethodInfo main = typeof(Functions).Assembly.GetType("BRAROZO.Updates.Client.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                    returnCode = (int)main.Invoke(null, new object[] { args });
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(TimeSpan.FromMinutes(2)))
            {
                thread.Abort();
                throw new TimeoutException("Program.Main did not end; windows seen: " + string.Join(" | ", Seen));
            }
            if (error != null)
            {
                throw error;
            }
            return returnCode;
        }

        private static void Answer(string[] answers, HashSet<Form> answered)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible || answered.Contains(form) || !form.Controls.OfType<Button>().Any(b => b.Visible))
                {
                    continue;
                }
                string text = form.Text + " " + string.Join(" ", Texts(form));
                answered.Add(form);
                Seen.Add(text);
                for (int i = 0; i < answers.Length; i += 2)
                {
                    if (text.IndexOf(answers[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // A box named instead of a button is ticked, and the answers go on
                        foreach (CheckBox box in AllControls(form).OfType<CheckBox>().Where(b => b.Visible && b.Text == answers[i + 1]))
                        {
                            box.Checked = true;
                        }
                        Button button = AllControls(form).OfType<Button>().FirstOrDefault(b => b.Visible && b.Text.Replace("&", "") == answers[i + 1]);
                        if (button != null)
                        {
                            button.PerformClick();
                            return;
                        }
                    }
                }
                form.Close();
                return;
            }
        }

        /// <summary>
        /// The texts a window shows: its controls' texts, and for Mono's message box (which paints
        /// its text itself) the string fields of the form.
        /// </summary>
        private static IEnumerable<string> Texts(Form form)
        {
            foreach (Control control in AllControls(form))
            {
                yield return control.Text;
            }
            foreach (FieldInfo field in form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)))
            {
                yield return (string)field.GetValue(form);
            }
        }

        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in AllControls(control))
                {
                    yield return child;
                }
            }
        }

        public static string Log()
        {
            return File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
        }

        public static string Started()
        {
            return File.Exists(StartedLog) ? File.ReadAllText(StartedLog) : "";
        }
    }

    /// <summary>
    /// The web-service stand-in, started on a free localhost port with a data folder, and the
    /// program's three service addresses pointed at it.
    /// </summary>
    internal sealed class Services : IDisposable
    {
        public static readonly string SampleData = ProgramRun.Folder + "data";
        public readonly string Url;
        private readonly Process _process;

        public Services(string dataFolder)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://localhost:" + port + "/Update%20Service/";
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + ProgramRun.Folder + "Services.exe\" " + port + " \"" + dataFolder + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            _process.StandardOutput.ReadLine();
            Properties.Settings.Default["Auto_Update_LicenceWebService_ContractService"] = Url + "contractservice.asmx";
        }

        /// <summary>
        /// The settings-file attributes that point the update and message services here.
        /// </summary>
        public string[] Settings(params string[] more)
        {
            return new[] { "updateUrl", Url + "updateservice.asmx", "messageUrl", Url + "MessageService.asmx" }.Concat(more).ToArray();
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// An http server on a free localhost port that answers every request with a large file and
    /// sends it slowly, so a download from it stays in progress until it is stopped.
    /// </summary>
    internal sealed class SlowServer : IDisposable
    {
        public readonly string Url;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public SlowServer()
        {
            _listener.Start();
            Url = "http://localhost:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Send(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Stopped
                }
            }) { IsBackground = true }.Start();
        }

        private static void Send(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    string request = new StreamReader(stream).ReadLine();
                    byte[] header = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000000\r\nConnection: close\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    while (request.StartsWith("GET"))
                    {
                        stream.Write(new byte[1024], 0, 1024);
                        Thread.Sleep(100);
                    }
                }
                catch (IOException)
                {
                    // The download was stopped
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
