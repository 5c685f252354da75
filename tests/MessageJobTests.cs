/*
 * The message jobs run as the user starts them: "text" shows the service's message and saves it as
 * read, a hidden message only with the hidden flag; "messages" lists the saved messages newest
 * first and views, deletes and deletes all of them; "messagesenabled" and "enablemessages" answer
 * with the saved flag; an unknown argument is only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace BRAROZO.Updates.Client.Tests
{
    /// <summary>
    /// Tests the message jobs by running the program's entry point and checking what it shows, logs
    /// and saves. The messages file is replaced for each test by MessagesFile and written back when
    /// the test ends. Simple runs go through ProgramRun.Main, which answers windows by their text.
    /// The list window needs several dialogs in a fixed order, so its test uses Drive, which hands
    /// each window to the next step once the step's caption key appears. Results are read after the
    /// run, from ProgramRun.Seen, the log, and the message flags reloaded from disk.
    /// </summary>
    [Collection("Program folder")]
    public class MessageJobTests
    {
        /// <summary>
        /// The program's messages file (Functions.GetMessagesFile), set for one test and put back.
        /// </summary>
        private sealed class MessagesFile : IDisposable
        {
            /// <summary>
            /// Static, so it is set before _saved reads it. The field is named File, which is why
            /// the class always writes System.IO.File in full.
            /// </summary>
            private static readonly string File = ProgramRun.Folder + "downloads/messages.xml";
            /// <summary>
            /// Field initializers run before the constructor body, so this captures the file as it
            /// was before the constructor overwrites it.
            /// </summary>
            private readonly string _saved = System.IO.File.ReadAllText(File);

            public MessagesFile(bool isEnabled, string messages)
            {
                // The messages markup goes in as given, so an empty string leaves an empty root
                // with only the isEnabled flag.
                System.IO.File.WriteAllText(File, "<?xml version=\"1.0\" encoding=\"utf-8\"?><messages isEnabled=\"" + (isEnabled ? "true" : "false") + "\">" + messages + "</messages>");
            }

            /// <summary>
            /// Reloads the file on each call, so assertions see what the program last wrote rather
            /// than an earlier copy.
            /// </summary>
            public XmlElement Root()
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(File);
                return doc.DocumentElement;
            }

            /// <summary>
            /// The message's isRead, isHidden and isDeleted flags, as "read hidden deleted" words.
            /// </summary>
            public string Flags(string id)
            {
                XmlElement message = (XmlElement)Root().SelectSingleNode("message[@id='" + id + "']");
                // GetAttribute gives an empty string for an absent attribute, so only "true"
                // counts as set. For example, isRead="true" with no isDeleted gives "read - -":
                // Substring(2) drops "is" and ToLower turns "Read" into "read".
                return string.Join(" ", new[] { "isRead", "isHidden", "isDeleted" }.Select(name => message.GetAttribute(name) == "true" ? name.Substring(2).ToLower() : "-"));
            }

            public void Dispose()
            {
                System.IO.File.WriteAllText(File, _saved);
            }
        }

        /// <summary>
        /// Writes neither isRead nor isDeleted, so a message built here starts as "- - -" or "-
        /// hidden -" in Flags.
        /// </summary>
        private static string Message(string id, string timeStamp, string title, bool hidden)
        {
            return "<message id=\"" + id + "\" isHidden=\"" + (hidden ? "true" : "false") + "\" timeStamp=\"" + timeStamp + "\" title=\"" + title + "\" allowHide=\"true\" />";
        }

        [Fact]
        public void TextShowsTheServicesMessageForTheGivenSerialAndSavesItRead()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            using (MessagesFile messages = new MessagesFile(true, ""))
            {
                UpdateJobTests.Earnie32(settings, product, services);
                ProgramRun.Main(new[] { "New tax year", "OK" }, "text", "0", "E32-ARG");

                // Assert.Single also proves that exactly one window opened.
                Assert.Contains("New tax year", Assert.Single(ProgramRun.Seen));
                Assert.Contains("Product: earnie32, Serial no: E32-ARG", ProgramRun.Log());
                // The message was saved as read and not hidden.
                Assert.Equal("read - -", messages.Flags("1001"));
            }
        }

        [Fact]
        public void TextShowsAHiddenMessageOnlyWithTheHiddenFlag()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            using (MessagesFile messages = new MessagesFile(true, Message("1001", "2025-03-03T09:00:00", "New tax year", true)))
            {
                UpdateJobTests.Earnie32(settings, product, services);
                // Without a second argument, the hidden message is not shown.
                ProgramRun.Main(new[] { "New tax year", "OK" }, "text");
                Assert.Empty(ProgramRun.Seen);
                // The flags are unchanged: a message that is not shown is not marked read.
                Assert.Equal("- hidden -", messages.Flags("1001"));

                // With "true" as the second argument, the hidden message is shown and then saved
                // as read, and it stays hidden.
                ProgramRun.Main(new[] { "New tax year", "OK" }, "text", "true");
                Assert.Contains("New tax year", Assert.Single(ProgramRun.Seen));
                Assert.Equal("read hidden -", messages.Flags("1001"));
            }
        }

        /// <summary>
        /// Runs Program.Main with args on a thread of its own, as ProgramRun does, while a timer
        /// hands the top window to each step in turn once its caption holds the step's key.
        /// </summary>
        private static void Drive(string[] args, params Tuple<string, Action<Form>>[] steps)
        {
            // Steps run strictly in order. A step's key is matched only against the current top
            // window, so later steps wait their turn. The queue is also read for the timeout
            // message.
            Queue<Tuple<string, Action<Form>>> queue = new Queue<Tuple<string, Action<Form>>>(steps);
            Thread thread = new Thread(() =>
            {
                // The Forms timer is created on this thread, so its ticks run in the message loop
                // that the program's own windows pump.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 200;
                timer.Tick += (sender, e) =>
                {
                    // The last visible form in OpenForms is taken as the window on top.
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible);
                    // Peek leaves the step queued until a window with its caption appears.
                    if (top != null && queue.Count > 0 && top.Text.Contains(queue.Peek().Item1))
                    {
                        // run after the tick, so a step that opens a dialog does not hold the timer
                        Action<Form> step = queue.Dequeue().Item2;
                        top.BeginInvoke(new Action(() => step(top)));
                    }
                };
                timer.Start();
                // Main is static and non-public, so it is reached through reflection on the client
                // assembly.
                typeof(Functions).Assembly.GetType("BRAROZO.Updates.Client.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
                timer.Dispose();
            });
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // After one minute the thread is aborted, and the error names the captions of steps
            // that never ran.
            if (!thread.Join(TimeSpan.FromMinutes(1)))
            {
                thread.Abort();
                throw new TimeoutException("Steps left: " + string.Join(", ", queue.Select(step => step.Item1)));
            }
        }

        private static Tuple<string, Action<Form>> Step(string caption, Action<Form> action)
        {
            return Tuple.Create(caption, action);
        }

        private static void Click(Form form, string button)
        {
            // Mnemonic ampersands are removed before matching. Single requires exactly one
            // matching button among the form's direct controls.
            form.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == button).PerformClick();
        }

        private static List<string> Rows(Form form)
        {
            // Column 1 holds each row's id, so the list gives the ids in display order.
            return form.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(row => row.Cells[1].Value.ToString()).ToList();
        }

        private static void Select(Form form, string id)
        {
            DataGridView grid = form.Controls.OfType<DataGridView>().Single();
            // Setting CurrentCell to a row's first cell makes that row current, and the View and
            // Delete buttons act on it.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(row => row.Cells[1].Value.ToString() == id).Cells[0];
        }

        [Fact]
        public void MessagesListsNewestFirstAndViewDeleteAndDeleteAllChangeTheFile()
        {
            // The messages are disabled. Their timestamps make 900 the newest, then 1100, then
            // 1001.
            using (MessagesFile messages = new MessagesFile(false,
                Message("900", "2025-09-01T10:00:00", "Support hours", false) + Message("1100", "2025-06-01T08:30:00", "Year end", false) +
                Message("1001", "2025-03-03T09:00:00", "New tax year", false)))
            {
                // The steps run on the program's thread and store into these locals. The values
                // are read only after Drive returns.
                List<string> listed = null, afterDelete = null, afterDeleteAll = null;
                string viewed = null, deleted = null;
                // The list window's "View messages" key comes back after each dialog closes, so
                // each later list step acts on the refreshed grid.
                Drive(new[] { "messages" },
                    Step("View messages", form => { listed = Rows(form); Select(form, "1001"); Click(form, "View Message"); }),
                    Step("New tax year", form => { form.Controls.OfType<CheckBox>().Single().Checked = true; Click(form, "OK"); }),
                    Step("View messages", form => { viewed = messages.Flags("1001"); Select(form, "1100"); Click(form, "Delete Message"); }),
                    Step("Delete Message", form => Click(form, "Yes")),
                    Step("View messages", form => { afterDelete = Rows(form); deleted = messages.Flags("1100"); Click(form, "Delete All Messages"); }),
                    Step("Delete all Messages", form => Click(form, "Yes")),
                    Step("View messages", form => { afterDeleteAll = Rows(form); Click(form, "Close"); }));

                Assert.Equal(new[] { "900", "1100", "1001" }, listed);
                // Ticking the box hid the message, but viewing it from the list did not set
                // isRead.
                Assert.Equal("- hidden -", viewed);
                Assert.Equal("- - deleted", deleted);
                // A deleted message is left in the file with isDeleted set and drops out of the
                // grid.
                Assert.Equal(new[] { "900", "1001" }, afterDelete);
                Assert.Empty(afterDeleteAll);
                // Delete all keeps each message's other flags and adds isDeleted.
                Assert.Equal("- hidden deleted", messages.Flags("1001"));
                Assert.Equal("- - deleted", messages.Flags("900"));
                // None of the list actions changed the saved isEnabled flag.
                Assert.Equal("false", messages.Root().GetAttribute("isEnabled"));
            }
        }

        [Fact]
        public void EnableMessagesSavesTheFlagAndMessagesEnabledAnswersWithIt()
        {
            using (MessagesFile messages = new MessagesFile(true, Message("1001", "2025-03-03T09:00:00", "New tax year", false)))
            {
                // The return code reports the flag: 0 when disabled.
                Assert.Equal(0, ProgramRun.Main(new string[0], "enablemessages", "false"));
                Assert.Equal("false", messages.Root().GetAttribute("isEnabled"));
                Assert.Equal(0, ProgramRun.Main(new string[0], "messagesenabled"));

                // With no value, the job enables messages, and the result is then 1.
                Assert.Equal(1, ProgramRun.Main(new string[0], "enablemessages"));
                Assert.Equal("true", messages.Root().GetAttribute("isEnabled"));
                Assert.Equal(1, ProgramRun.Main(new string[0], "messagesenabled"));
                // Changing the flag leaves the message's own flags alone.
                Assert.Equal("- - -", messages.Flags("1001"));
            }
        }

        [Fact]
        public void AnUnknownArgumentIsOnlyLogged()
        {
            // No settings or services are prepared, because the argument is rejected with -1
            // before any job runs.
            Assert.Equal(-1, ProgramRun.Main(new string[0], "bogus"));
            Assert.Contains("Unknown argument bogus", ProgramRun.Log());
            Assert.Empty(ProgramRun.Seen);
            // No started.log was written, so nothing was launched.
            Assert.Equal("", ProgramRun.Started());
        }
    }
}
