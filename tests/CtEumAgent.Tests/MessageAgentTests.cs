/*
 * Reflection drives the agent's private static Program members. Main runs once on a background STA
 * thread, and DisplayMessage, run on a pool thread, blocks until its message is submitted,
 * snoozed, closed or terminated; the tests then check the string it returns. All tests share one
 * agent and one temp folder, which the environment variables point at, and the sessions file
 * written by SetSession gives the session's lock state. Forms are only touched through
 * MainForm.Invoke, on the agent's message-loop thread.
 */
namespace CtEumAgent.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// Starts the agent's own Main once (hidden host form, message loop, the display agent stand-in
    /// over an empty request db) and calls its callbacks as the display agent does.
    /// </summary>
    public class MessageAgentTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        private static readonly Type Program = typeof(FrmBasicMessageTemplate).Assembly.GetType("CtEumAgent.Program");
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "eum-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by the type initializer on first use, so all tests share one agent; a start failure
        /// shows up in every test as a TypeInitializationException.
        /// </summary>
        private static readonly Form MainForm = StartAgent();

        private static Form StartAgent()
        {
            Directory.CreateDirectory(Dir);
            foreach (var name in new[] { "programdata", "public", "SECURITY_STUB_DATA", "MONO_REGISTRY_PATH" })
            {
                Environment.SetEnvironmentVariable(name, Dir);
            }
            SetSession("unlocked");
            File.WriteAllText(Path.Combine(Dir, "request.db"), "");
            var args = new[] { Path.Combine(Dir, "request.db"), Path.Combine(Dir, "response.db"), Dir };
            // Only locals inside: the thread must not wait for this class's static initializer.
            var main = Program.GetMethod("Main", Private);
            var ui = new Thread(() => main.Invoke(null, new object[] { args }));
            // A background thread lets the test host exit while Main's message loop is still
            // running.
            ui.IsBackground = true;
            // WinForms needs an STA thread, and the apartment state can only be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Callbacks may come once the hidden host form has its window handle.
            for (var i = 0; i < 200; i++)
            {
                var form = (Form)Program.GetField("frmMainForm", Private).GetValue(null);
                if (form != null && form.IsHandleCreated)
                {
                    return form;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("the agent did not start");
        }

        /// <summary>
        /// Writes one line for session 1; only the lock-state word changes between calls.
        /// </summary>
        private static void SetSession(string lockState) =>
            File.WriteAllText(Path.Combine(Dir, "sessions"), "1 active " + lockState + " local alice WORKGROUP Console\n");

        /// <summary>
        /// DisplayMessage blocks until the message ends, so it runs off the test thread, leaving
        /// that thread free to click or terminate; reflection wraps its exceptions in
        /// TargetInvocationException.
        /// </summary>
        private static Task<string> Display(string template, string uid, string json) =>
            Task.Run(() => (string)Program.GetMethod("DisplayMessage", Private).Invoke(null, new object[] { template, uid, json }));

        /// <summary>
        /// more must start with a comma because it is spliced in before the closing brace;
        /// Action("a") gives
        /// {"actionUid":"a","template":"BASIC","message":"&lt;p&gt;Hello&lt;/p&gt;","displayMode":"Dialog"}.
        /// </summary>
        private static string Action(string uid, string more = "") =>
            "{\"actionUid\":\"" + uid + "\",\"template\":\"BASIC\",\"message\":\"<p>Hello</p>\",\"displayMode\":\"Dialog\"" + more + "}";

        private static T OnUi<T>(Func<T> func) => (T)MainForm.Invoke(func);

        /// <summary>
        /// Message forms are found by Name equal to the uid, and OpenForms is read on the UI
        /// thread.
        /// </summary>
        private static FrmBasicMessageTemplate OpenForm(string uid) =>
            OnUi(() => Application.OpenForms.OfType<FrmBasicMessageTemplate>().FirstOrDefault(f => f.Name == uid));

        private static FrmBasicMessageTemplate WaitForForm(string uid)
        {
            for (var i = 0; i < 200; i++)
            {
                var form = OpenForm(uid);
                if (form != null)
                {
                    return form;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("no message form for " + uid);
        }

        private static string Answer(Task<string> display)
        {
            // Waits at most 20 seconds, so a hung DisplayMessage fails the test instead of
            // blocking it.
            Assert.True(display.Wait(TimeSpan.FromSeconds(20)), "DisplayMessage did not return");
            return display.Result;
        }

        [Fact]
        public void SubmitAnswersCompletedWithResultFieldsFromTheBottomRightDialog()
        {
            var display = Display("BASIC", "submit-1", Action("submit-1", ",\"resultFields\":[{\"id\":\"ack\",\"name\":\"Ack\",\"value\":\"yes\"}]"));
            var form = WaitForForm("submit-1");
            // Placement is read before the click because the form closes once it is submitted.
            var placed = OnUi(() => form.Bounds.Right == Screen.GetWorkingArea(form).Right && form.Bounds.Bottom == Screen.GetWorkingArea(form).Bottom);

            // OnUi needs a value to return, hence the 0.
            OnUi(() => { ((Button)form.Controls["btnSubmit"]).PerformClick(); return 0; });

            var answer = JObject.Parse(Answer(display));
            Assert.True(placed);
            // Per the test name, state 5 is the completed answer.
            Assert.Equal(5, (int)answer["eum_internal_state"]);
            Assert.Equal("yes", (string)answer["resultFields"][0]["value"]);
            Assert.Null(OpenForm("submit-1"));
        }

        [Fact]
        public void SnoozeChoiceAnswersSnoozedWithItsIntervalAndOneMoreSnooze()
        {
            // With snoozedCount 1 and snoozeMax 3 a snooze is still allowed, and the answer should
            // carry snoozedCount 2.
            var options = ",\"snoozeMax\":3,\"snoozedCount\":1,\"snoozeOptions\":[{\"intervalInSecond\":60,\"displayText\":\"1 minute\"},{\"intervalInSecond\":600,\"displayText\":\"10 minutes\"}]";
            var display = Display("BASIC", "snooze-1", Action("snooze-1", options));
            var form = WaitForForm("snooze-1");

            // Mono's ToolStripItem.PerformClick raises no ItemClicked, so the menu's handler is called as a click would.
            var menu = ((DropdownButton)form.Controls["btnSnooze"]).Menu;
            var itemClicked = typeof(FrmBasicMessageTemplate).GetMethod("SnoozeMenu_ItemClicked", BindingFlags.NonPublic | BindingFlags.Instance);
            // Items[1] is the "10 minutes" option, so snoozedSecond should be 600.
            OnUi(() => itemClicked.Invoke(form, new object[] { menu, new ToolStripItemClickedEventArgs(menu.Items[1]) }));

            var answer = JObject.Parse(Answer(display));
            Assert.Equal(2, (int)answer["eum_internal_state"]);
            Assert.Equal(600, (int)answer["snoozedSecond"]);
            Assert.Equal(2, (int)answer["snoozedCount"]);
        }

        [Fact]
        public void TerminateClosesTheMessageAndReleasesDisplayWithEmptyAnswer()
        {
            var display = Display("BASIC", "term-1", Action("term-1"));
            WaitForForm("term-1");

            // Called from the test thread, not through OnUi; DisplayMessage should then return an
            // empty string and the form should be gone.
            Program.GetMethod("TerminateMessage", Private).Invoke(null, new object[] { "BASIC", "term-1" });

            Assert.Equal("", Answer(display));
            Assert.Null(OpenForm("term-1"));
        }

        [Fact]
        public void OtherTemplateIsAnsweredEmpty()
        {
            // No form opens for a template other than BASIC.
            Assert.Equal("", Answer(Display("SURVEY", "survey-1", Action("survey-1"))));
            Assert.Null(OpenForm("survey-1"));
        }

        [Fact]
        public void ActionOfAnotherUidClosesWithNoAnswerInsteadOfHanging()
        {
            // The action's uid differs from the one asked for, so the form closes during its Load
            // and the answer is empty.
            Assert.Equal("", Answer(Display("BASIC", "uid-1", Action("uid-2"))));
            // Mono lists a form closed during its Load in OpenForms, disposed.
            var form = OpenForm("uid-1");
            Assert.True(form == null || form.IsDisposed);
        }

        [Fact]
        public void MessageShownWhileTheSessionIsLockedStaysHidden()
        {
            SetSession("locked");
            try
            {
                var display = Display("BASIC", "locked-1", Action("locked-1"));
                var form = WaitForForm("locked-1");
                // Visible is read on the UI thread, as with every form access here.
                Assert.False(OnUi(() => form.Visible));

                Program.GetMethod("TerminateMessage", Private).Invoke(null, new object[] { "BASIC", "locked-1" });
                Assert.Equal("", Answer(display));
            }
            finally
            {
                // Tests share the agent and run in no fixed order, so the unlocked session is
                // restored even when an assertion fails.
                SetSession("unlocked");
            }
        }
    }
}
