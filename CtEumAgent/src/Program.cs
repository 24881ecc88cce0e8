/*
 * Hosts a Windows Forms UI process that a native library drives through two callbacks. Main reads
 * the request database, response database and log directory arguments, then prepares logging and
 * browser settings. It creates a hidden form used only to marshal work onto the UI thread and
 * hands the callbacks to StartDisplayAgent before running the message loop. DisplayMessage shows a
 * form for an action and blocks until HandleActionResult (the form's callback) or TerminateMessage
 * stores a result in ActionResultHandler and sets that action's wait event. Forms are named by
 * action id, which is how TerminateMessage finds them and how session switching tells them from
 * the hidden form.
 */
using Ixbeza.Common;
using CtEumAgent.Properties;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace CtEumAgent
{
    static class Program
    {
        private const string AGENT_LOG_FILE_NAME = "eumAgent.log";
        private const string UI_LOG_FILE_NAME = "eumUI.log";

        /// <summary>
        /// Hidden form whose only role is to give Invoke a window handle on the UI thread; it is
        /// named MainForm so session switching skips it.
        /// </summary>
        private static Form frmMainForm;
        private static ILogService logger;
        private static EumUtils eumUtils;
        /// <summary>
        /// Delegates handed to native code are kept in static fields so the garbage collector
        /// cannot reclaim them while native code still holds the function pointers.
        /// </summary>
        private static DisplayMessageCallback displayMessageCallback;
        private static TerminateMessageCallback terminateMessageCallback;

        // request db, response db, log file
        [DllImport("CtEumUtils.dll", CharSet = CharSet.Ansi)]
        private static extern void StartDisplayAgent(string requestDbFile, string responseDbFile, string logFile,
            [MarshalAs(UnmanagedType.FunctionPtr)] DisplayMessageCallback callbackDisplay,
            [MarshalAs(UnmanagedType.FunctionPtr)] TerminateMessageCallback callbackTerminate);

        /// <summary>
        /// Checked when a form is first shown, because SessionSwitch only reports changes and would
        /// miss a session that was already locked.
        /// </summary>
        [DllImport("CtEumUtils.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsSessionLocked();

        /// <summary>
        /// The returned string is marshalled as a wide string and becomes the reply JSON; an empty
        /// string means no result.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public delegate string DisplayMessageCallback(string templateName,
                                                      string actionUid,
                                                      [MarshalAs(UnmanagedType.LPWStr)] string actionJson);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void TerminateMessageCallback(string templateName,
                                                      string actionUid);

        /// <summary>
        /// Only the BASIC template is handled; any other name, or any exception, returns an empty
        /// string. The calling thread waits on the event, so it must not be the UI thread, or the
        /// form could never report back.
        /// </summary>
        private static string DisplayMessage(string templateName, string actionUid, string actionJson)
        {
            var returnActionJson = "";

            try
            {
                if (templateName == "BASIC")
                {
                    // Clearing leftovers first keeps a stale result or event from an earlier run
                    // of the same actionUid from being read or signalled.
                    ActionResultHandler.RemoveActionResult(actionUid);
                    ActionResultHandler.RemoveWaitEvent(actionUid);

                    // An auto-reset event lets one Set release this single wait, and a Set that
                    // arrives before WaitOne is not lost.
                    var waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
                    ActionResultHandler.AddWaitEvent(actionUid, waitHandle);

                    // Invoke runs the form creation on the UI thread and returns only when it
                    // finishes, so the form exists and the event is registered before the wait
                    // starts.
                    frmMainForm.Invoke((MethodInvoker)(() =>
                    {
                        var frmBasicMessageTemplateMessageForm = new FrmBasicMessageTemplate(actionUid, actionJson, logger, HandleActionResult);
                        // The form name is the actionUid so TerminateMessage and the session
                        // handler can find it in Application.OpenForms.
                        frmBasicMessageTemplateMessageForm.Name = actionUid;
                        frmBasicMessageTemplateMessageForm.Show();

                        if (IsSessionLocked())
                        {
                            logger.Log(LogLevel.VERBOSE, "Session locked, hide messsage of actionUid {0}", actionUid);

                            frmBasicMessageTemplateMessageForm.Hide();
                        }
                    }));

                    // Blocks with no timeout until HandleActionResult or TerminateMessage signals.
                    waitHandle.WaitOne();

                    var frmBasicMessageTemplateMessageResult = ActionResultHandler.GetActionResult(actionUid);
                    // A terminated result carries empty JSON, so it is skipped and the reply stays
                    // empty.
                    if (frmBasicMessageTemplateMessageResult != null && !frmBasicMessageTemplateMessageResult.isTerminated)
                    {
                        returnActionJson = frmBasicMessageTemplateMessageResult.actionJson;
                    }

                    // Removed again so the handler keeps no entries for this action once it is
                    // over.
                    ActionResultHandler.RemoveActionResult(actionUid);
                    ActionResultHandler.RemoveWaitEvent(actionUid);
                }
            }
            catch (Exception exception)
            {
                logger.Log(LogLevel.ERROR, "DisplayMessage failed for actionUid {0}, error {1}", actionUid, exception.Message);
            }

            return returnActionJson;
        }

        /// <summary>
        /// Closes the action's form on the UI thread, then records a terminated result and signals
        /// the waiting DisplayMessage so it returns an empty reply.
        /// </summary>
        private static void TerminateMessage(string templateName, string actionUid)
        {
            try
            {
                frmMainForm.Invoke((MethodInvoker)(() =>
                {
                    var allUiForms = Application.OpenForms;

                    Form targetForm = null;

                    // Only the first open form with a matching name is closed; if none matches,
                    // the terminated result is still recorded.
                    foreach (Form form in allUiForms)
                    {
                        if (form.Name == actionUid)
                        {
                            targetForm = form;
                            break;
                        }
                    }

                    if (targetForm != null)
                    {
                        targetForm.DialogResult = DialogResult.Cancel;
                        targetForm.Close();
                    }
                }));

                var actionResult = new ActionResult();
                actionResult.actionUid = actionUid;
                actionResult.actionJson = "";
                actionResult.isTerminated = true;

                // The result is stored before the event is set, so the waiter finds it when it
                // wakes.
                ActionResultHandler.AddActionResult(actionUid, actionResult);

                // If no wait event exists, for example because DisplayMessage never started for
                // this actionUid, the stored result stays until a later DisplayMessage for it
                // clears it.
                var waitEvent = ActionResultHandler.GetWaitEvent(actionUid);
                if (waitEvent != null)
                {
                    waitEvent.Set();
                }
            }
            catch (Exception exception)
            {
                logger.Log(LogLevel.ERROR, "TerminateMessage failed for actionUid {0}, error {1}", actionUid, exception.Message);
            }
        }

        /// <summary>
        /// Callback given to each message form. It stores the form's result and wakes the
        /// DisplayMessage waiting on that actionUid.
        /// </summary>
        private static void HandleActionResult(ActionResult actionResult)
        {
            try
            {
                ActionResultHandler.AddActionResult(actionResult.actionUid, actionResult);

                var waitEvent = ActionResultHandler.GetWaitEvent(actionResult.actionUid);
                if (waitEvent != null)
                {
                    waitEvent.Set();
                }
            }
            catch (Exception exception)
            {
                logger.Log(LogLevel.ERROR, "HandleActionResult failed for actionUid {0}, error {1}", actionResult.actionUid, exception.Message);
            }
        }

        /// <summary>
        /// Hides every message form on lock, and shows and activates them on unlock; the hidden
        /// MainForm is skipped so it never becomes visible.
        /// </summary>
        private static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                var openForms = Application.OpenForms;

                foreach (Form form in openForms)
                {
                    if (!form.Name.Equals("MainForm"))
                    {
                        logger.Log(LogLevel.VERBOSE, "Session locked event, hide messsage of actionUid {0}", form.Name);

                        form.Hide();
                    }
                }
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                var openForms = Application.OpenForms;

                foreach (Form form in openForms)
                {
                    if (!form.Name.Equals("MainForm"))
                    {
                        logger.Log(LogLevel.VERBOSE, "Session unlocked event, show messsage of actionUid {0}", form.Name);

                        form.Show();
                        form.Activate();
                    }
                }
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Exactly three arguments are required: request database, response database and
                // log directory. Otherwise the process exits silently, since no logger exists yet.
                if (args.Length != 3)
                {
                    return;
                }

                var requestDbFile = args[0];
                var responseDbFile = args[1];
                // The native agent and the managed UI write separate log files in the same
                // directory.
                var logFilePath = Path.Combine(args[2], AGENT_LOG_FILE_NAME);

                logger = new EumLogger(Path.Combine(args[2], UI_LOG_FILE_NAME));

                var productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
                logger.Log(LogLevel.VERBOSE, "EUM Agent {0} started in session {1}", productVersion, Process.GetCurrentProcess().SessionId);

                eumUtils = new EumUtils(logger);
                eumUtils.SetBrowserFeatureControl();

                // ActionResultHandler logs through the same logger, so it is set before
                // StartDisplayAgent can trigger any callback.
                ActionResultHandler.logger = logger;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                displayMessageCallback = new DisplayMessageCallback(DisplayMessage);
                terminateMessageCallback = new TerminateMessageCallback(TerminateMessage);

                frmMainForm = new Form();
                frmMainForm.Name = "MainForm";
                frmMainForm.ClientSize = new Size(10, 10);
                frmMainForm.ControlBox = false;
                frmMainForm.FormBorderStyle = FormBorderStyle.None;
                frmMainForm.ShowIcon = false;
                frmMainForm.ShowInTaskbar = false;
                frmMainForm.BackColor = Color.LimeGreen;
                frmMainForm.TransparencyKey = Color.LimeGreen;

                // Show then Hide makes the window handle exist, which Invoke needs, without
                // leaving the form on screen.
                frmMainForm.Show();
                frmMainForm.Hide();

                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);

                // Both callbacks are already held in the static fields at this point, keeping them
                // alive for as long as native code can call them.
                StartDisplayAgent(requestDbFile, responseDbFile, logFilePath, displayMessageCallback, terminateMessageCallback);

                // Runs the message loop with no main form, so closing message forms does not end
                // the process.
                Application.Run();

                logger.Log(LogLevel.VERBOSE, "CtEumAgent end.");
            }
            catch (Exception exception)
            {
                // logger is null when the failure happened before it was created, and such errors
                // are then dropped.
                if (logger != null)
                {
                    logger.Log(LogLevel.ERROR, "CtEumAgent main error {0}, stacktrace {1}", exception.Message, exception.StackTrace);
                }
            }
        }
    }
}
