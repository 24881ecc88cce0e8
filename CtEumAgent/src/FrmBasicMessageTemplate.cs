/*
 * Shows one end-user message as an HTML page in a borderless, topmost window and reports the
 * user's answer as an ActionResult through the callback passed to the constructor. On Load, the
 * action JSON is deserialized, its actionUid is checked against the constructor argument, and the
 * HTML is written to a file under the program-data folder and loaded. When the document completes,
 * the file is deleted and input fields and links get handlers. Field values are validated as the
 * user types and gate Submit. Submit or a snooze choice posts the updated action info and closes
 * the form, while each failure path posts an empty result instead.
 */
namespace CtEumAgent
{
    using System.Windows.Forms;
    using Ixbeza.Common.Serialization.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    using System.Drawing;
    using Ixbeza.Common;
    using System.IO;

    public partial class FrmBasicMessageTemplate : Form
    {
        // windows size
        private const string EUM_PUBLIC_DIR = @"%programdata%\Fabrikam\EUM\";
        /// <summary>
        /// The dialog's fixed client size in normal mode; the designer code also uses it for
        /// ClientSize.
        /// </summary>
        private const int DIALOG_WIDTH = 450;
        private const int DIALOG_HEIGHT = 500;
        private const string ERROR_LABEL_SUFFIX = "_errLabel";
        private ILogService m_logger;
        private string m_actionUid;
        public BasicActionInfo m_actionInfo;
        private EumUtils m_eumUtils;
        private JsonObjectSerializer m_jsonSerializer;
        private DropdownButton m_btnSnooze;
        private Timer m_monitorScreenTimer;
        private Rectangle m_workingArea;
        private string m_actionJsonStr;
        /// <summary>
        /// -1 until AdjustWindowLocation first runs. After that it holds the window state that
        /// SizeChanged restores.
        /// </summary>
        private int m_windowState = -1;
        /// <summary>
        /// Checked in FormClosing: a user close is cancelled until one of the answer paths sets
        /// this flag.
        /// </summary>
        private bool m_userAcknowledged = false;
        /// <summary>
        /// Validity of each tracked input field, keyed by element id. Submit is enabled only when
        /// every value is true.
        /// </summary>
        private Dictionary<string, bool> m_cdfFieldsUpdate = new Dictionary<string, bool>();
        private Dictionary<string, DataField> m_cdfFieldsInfo = new Dictionary<string, DataField>();
        /// <summary>
        /// Maps the button ids used in the action's buttonCaptions to control names that
        /// Controls.Find can locate.
        /// </summary>
        readonly Dictionary<string, string> m_btnIdMap = new Dictionary<string, string>
        {
            {"submit", "btnSubmit"},
            {"snooze", "btnSnooze"},
        };

        /// <summary>
        /// Receives each posted result, on the UI thread, from the handlers that run here.
        /// </summary>
        public Action<ActionResult> m_postResultCallback;

        public FrmBasicMessageTemplate(string actionUid, string actionJson, ILogService logger, Action<ActionResult> resultCallback)
        {
            m_logger = logger;
            m_actionUid = actionUid;
            m_eumUtils = new EumUtils(logger);
            m_jsonSerializer = new JsonObjectSerializer();
            m_actionJsonStr = actionJson;
            m_postResultCallback = resultCallback;
            // Runs after the fields are set. The designer wires Load, which reads m_actionJsonStr
            // and m_postResultCallback.
            InitializeComponent();
        }
        private void CreateMonitorScreenTimer()
        {
            this.m_monitorScreenTimer = new Timer();
            this.m_monitorScreenTimer.Tick += new EventHandler(this.OnMonitorScreenTimedEvent);
            // Polls the screen's working area every 3 seconds so the window stays docked after
            // taskbar or resolution changes.
            this.m_monitorScreenTimer.Interval = 3000;
            this.m_monitorScreenTimer.Enabled = true;
            this.m_monitorScreenTimer.Start();
        }
        private void OnMonitorScreenTimedEvent(Object myObject, EventArgs myEventArgs)
        {
            Rectangle workingArea = Screen.GetWorkingArea(this);

            // Repositions only when the area actually changed, so a user-moved window is not
            // pulled back on every tick.
            if (m_workingArea != workingArea)
            {
                AdjustWindowLocation(workingArea);
                m_workingArea = workingArea;
            }
        }

        private void AdjustWindowLocation(Rectangle workingArea)
        {
            try
            {
                if (m_actionInfo.displayMode == "FullScreen")
                {
                    WindowState = FormWindowState.Maximized;
                    m_windowState = (int)FormWindowState.Maximized;

                }
                else
                {
                    m_windowState = (int)FormWindowState.Normal;
                    this.Size = new Size(FrmBasicMessageTemplate.DIALOG_WIDTH, FrmBasicMessageTemplate.DIALOG_HEIGHT);
                    // Docks the dialog at the bottom-right of the working area. For a 1920x1040
                    // area at the origin, Location becomes (1470, 540).
                    Location = new Point(workingArea.Right - this.Size.Width, workingArea.Bottom - this.Size.Height);
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Failed to AdjustWindowLocation, actionUid {0}, error {1}", m_actionUid, ex.Message);
            }
        }

        public bool LoadActionInfo(string fromActionJson)
        {
            try
            {
                m_actionInfo = m_jsonSerializer.DeserializeObject<BasicActionInfo>(fromActionJson);
                // A missing list becomes empty so the later foreach loops in DocumentCompleted and
                // Submit need no null check.
                if (m_actionInfo.dataFields == null)
                {
                    m_actionInfo.dataFields = new List<DataField>();
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "LoadActionConfig exception actionUid {0}, error {1}", m_actionUid, ex.Message);
            }
            // If deserialization throws, m_actionInfo keeps its earlier value, which is null on
            // the first call, so this returns false.
            return m_actionInfo != null;
        }

        private void AddSnoozeButton()
        {
            m_btnSnooze = new DropdownButton();
            this.Controls.Add(m_btnSnooze);

            // m_btnSnooze
            this.m_btnSnooze.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            // Placed 134 px left of Submit, on the same row and at the same size, and anchored
            // bottom-right like Submit.
            this.m_btnSnooze.Location = new Point(this.btnSubmit.Location.X - 134, this.btnSubmit.Location.Y);
            this.m_btnSnooze.Name = "btnSnooze";
            this.m_btnSnooze.Size = this.btnSubmit.Size;
            this.m_btnSnooze.TabIndex = 3;
            this.m_btnSnooze.Text = "Snooze";
            this.m_btnSnooze.UseVisualStyleBackColor = true;
            // m_btnSnooze context menu options
            this.m_btnSnooze.Menu = new ContextMenuStrip();
            // Menu items are added in snoozeOptions order, so an item's index in the menu is also
            // its index in snoozeOptions.
            foreach (SnoozeOption so in m_actionInfo.snoozeOptions)
            {
                m_btnSnooze.Menu.Items.Add(so.displayText);
            }
            this.m_btnSnooze.Menu.ItemClicked += new ToolStripItemClickedEventHandler(SnoozeMenu_ItemClicked);
        }
        private void SnoozeMenu_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            try
            {
                int index = m_btnSnooze.Menu.Items.IndexOf(e.ClickedItem);
                m_actionInfo.eum_internal_state = ActionState.SNOOZED;
                // For options [300 s, 3600 s], clicking the second item gives index 1, so
                // snoozedSecond becomes 3600.
                m_actionInfo.snoozedSecond = m_actionInfo.snoozeOptions[index].intervalInSecond;
                // The incremented count travels in the result JSON and is what SetupUI compares
                // against snoozeMax.
                m_actionInfo.snoozedCount += 1;
                ActionResult result = new ActionResult();
                result.actionUid = m_actionUid;
                result.actionJson = GetResultJson();
                result.isTerminated = false;
                m_postResultCallback(result);
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Handle snooze option exception actionUid {0}, error {1}", m_actionUid, ex.Message);
                // Ensures a result is still posted, an empty one, when building or sending the
                // snooze result fails.
                PostEmptyResult();
            }

            // Runs even if the callback failed, so the dialog still closes; in that case
            // DialogResult is left unset and the answer is "".
            this.m_monitorScreenTimer.Stop();
            // Must be set before Close, or FormClosing would cancel this close.
            m_userAcknowledged = true;
            Close();
        }

        /*Changes button caption */
        private void ChangeButtonCaptions()
        {
            try
            {
                foreach (ButtonCaption btn in m_actionInfo.buttonCaptions)
                {
                    // Unknown caption ids are ignored. Controls.Find searches only top-level
                    // controls, which is where both buttons sit.
                    if (m_btnIdMap.ContainsKey(btn.id))
                    {
                        Control[] ctrlArr = this.Controls.Find(m_btnIdMap[btn.id], false);
                        if (ctrlArr != null && ctrlArr.Length > 0)
                        {
                            ctrlArr[0].Text = btn.caption;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Change button caption error, actionUid {0}, error {1}.", m_actionUid, ex.Message);
            }
        }

        private bool SetupUI()
        {
            bool retVal = false;
            try
            {
                // Must run before the timer starts, so the first tick compares against the current
                // area instead of an empty rectangle.
                m_workingArea = Screen.GetWorkingArea(this);
                this.AdjustWindowLocation(m_workingArea);
                string eumPublicDirPath = Environment.ExpandEnvironmentVariables(EUM_PUBLIC_DIR);
                if (!Directory.Exists(eumPublicDirPath))
                {
                    Directory.CreateDirectory(eumPublicDirPath);
                }
                string htmlPath = GetHtmlPath(eumPublicDirPath);
                if (htmlPath == null)
                {
                    m_logger.Log(LogLevel.Error, "Invalid actionUid for message file {0}", m_actionUid);
                    return false;
                }
                // The message is written to a local file and loaded from there, not assigned as
                // DocumentText.
                File.WriteAllText(htmlPath, m_actionInfo.message);
                // Clears attributes such as read-only that an earlier file at this path might have
                // left, so the later delete succeeds.
                File.SetAttributes(htmlPath, FileAttributes.Normal);
                this.webBrowser.Url = new Uri(htmlPath);

                // Snooze is offered only with at least one option and while snoozes remain.
                if (m_actionInfo.snoozeOptions != null && m_actionInfo.snoozeOptions.Count > 0 && m_actionInfo.snoozedCount < m_actionInfo.snoozeMax)
                {
                    AddSnoozeButton();
                }
                // Runs after AddSnoozeButton, because a "snooze" caption can only be applied once
                // that button exists.
                if (m_actionInfo.buttonCaptions != null && m_actionInfo.buttonCaptions.Count > 0)
                {
                    ChangeButtonCaptions();
                }
                // Set window title
                this.Text = string.IsNullOrEmpty(m_actionInfo.msgName) ? "Fabrikam End User Message" : m_actionInfo.msgName;
                CreateMonitorScreenTimer();
                Activate();

                retVal = true;
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "DisplayMessage exception actionUid {0}, error {1}", m_actionUid, ex.Message);
            }
            return retVal;
        }
        /// <summary>
        /// Builds "&lt;dir&gt;\&lt;actionUid&gt;.html" and returns null unless the resolved file
        /// sits directly in the base directory. For example, "..\x" or "a\b" as actionUid resolves
        /// to another folder and is rejected. The comparison ignores case, as Windows paths do.
        /// </summary>
        private string GetHtmlPath(string eumPublicDirPath)
        {
            string baseDir = Path.GetFullPath(eumPublicDirPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string htmlPath = Path.GetFullPath(Path.Combine(baseDir, m_actionUid + ".html"));
            if (!string.Equals(Path.GetDirectoryName(htmlPath), baseDir, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return htmlPath;
        }

        private void FrmBasicMessageTemplate_Load(object sender, EventArgs e)
        {
            m_logger.Log(LogLevel.Debug2, "Form Load.");
            try
            {
                // Load action info 
                if (!LoadActionInfo(m_actionJsonStr))
                {
                    m_logger.Log(LogLevel.Error, "Failed to load action info from file.");
                    CloseWithoutAnswer();
                    return;
                }

                // The identifier given to the form must match the one inside the JSON; on a
                // mismatch no message is shown.
                if (!m_actionUid.Equals(m_actionInfo.actionUid))
                {
                    m_logger.Log(LogLevel.Error, "actionUid does not match argument {0}, file {1}.", m_actionUid, m_actionInfo.actionUid);
                    CloseWithoutAnswer();
                    return;
                }
                if (!SetupUI())
                {
                    m_logger.Log(LogLevel.Error, "Failed to display message.");
                    CloseWithoutAnswer();
                    return;
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Basic form load error, actionUid {0}, error {1}.", m_actionUid, ex.Message);
                CloseWithoutAnswer();
            }
            m_logger.Log(LogLevel.Debug2, "Form Loaded.");
        }

        /// <summary>
        /// Closes a message that could not be shown; FormClosing lets it close and "" is its
        /// answer, so DisplayMessage returns.
        /// </summary>
        private void CloseWithoutAnswer()
        {
            PostEmptyResult();
            m_userAcknowledged = true;
            this.Close();
        }

        private void PostEmptyResult()
        {
            // An empty actionJson is the only sign of failure the receiver gets; isTerminated
            // stays false here as well.
            m_postResultCallback(new ActionResult { actionUid = m_actionUid, actionJson = "", isTerminated = false });
        }

        private void btnSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                // collect result data and add to action info 
                List<ResultField> resultFields = new List<ResultField>();
                if (m_actionInfo.dataFields != null && m_actionInfo.dataFields.Count > 0)
                {
                    foreach (var field in m_actionInfo.dataFields)
                    {
                        // Values are read from the live page, so whatever the user typed into
                        // elements with matching ids is captured.
                        HtmlElement element = webBrowser.Document.GetElementById(field.id);
                        if (element == null)
                        {
                            continue;
                        }
                        // Reads the element's current "value" attribute, which for inputs reflects
                        // typed text. Elements without one yield an empty string.
                        string value = element.GetAttribute("value");

                        ResultField rsltFld = new ResultField();
                        rsltFld.id = field.id;
                        rsltFld.name = field.name;
                        rsltFld.value = value;
                        resultFields.Add(rsltFld);
                    }
                }
                m_actionInfo.eum_internal_state = ActionState.COMPLETED;
                // With no matching elements found, any resultFields already in the action JSON are
                // kept rather than cleared.
                if (resultFields.Count > 0)
                {
                    m_actionInfo.resultFields = resultFields;
                }
                // send result
                ActionResult result = new ActionResult();
                result.actionUid = m_actionUid;
                result.actionJson = GetResultJson();
                result.isTerminated = false;
                m_postResultCallback(result);
                // Set only after the callback returns; if it throws, the catch posts an empty
                // result and DialogResult stays unset.
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Handle submit exception actionUid {0}, error {1}", m_actionUid, ex.Message);
                PostEmptyResult();
            }

            this.m_monitorScreenTimer.Stop();
            m_userAcknowledged = true;
            this.Close();
        }

        private string GetResultJson()
        {
            // Stays "" if serialization throws, so the posted result then looks like an empty one.
            string resultJson = "";
            try
            {
                resultJson = m_jsonSerializer.SerializeObject(m_actionInfo);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "GetResultJson exception actionUid {0}, error {1}", m_actionUid, ex.Message);
            }
            return resultJson;
        }


        private void FrmBasicMessageTemplate_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Close() called from this code also arrives as UserClosing, which is why every answer
            // path sets m_userAcknowledged first. Without that, the form could be closed before an
            // answer is posted.
            if ((DialogResult != DialogResult.Cancel) && (e.CloseReason == CloseReason.UserClosing) && (!m_userAcknowledged))
            {
                e.Cancel = true;
            }
            // A Cancel dialog result is the one close allowed without acknowledgement, and it also
            // stops the monitor timer.
            if (DialogResult == DialogResult.Cancel)
            {
                this.m_monitorScreenTimer.Stop();
            }
        }

        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                // Lets long messages scroll inside the browser control.
                this.webBrowser.Document.Body.Style = "overflow:auto;";

                // builds required fields dictionary 
                foreach (var field in m_actionInfo.dataFields)
                {
                    HtmlElement element = webBrowser.Document.GetElementById(field.id);
                    if (element == null)
                    {
                        continue;
                    }
                    element.Click += new HtmlElementEventHandler(Element_Click);
                    // Click, KeyUp and MouseLeave all re-run validation, so pasted or auto-filled
                    // values are caught as well as typed ones.
                    element.KeyUp += new HtmlElementEventHandler(Element_KeyUp);
                    element.MouseLeave += new HtmlElementEventHandler(Element_MouseLeave);

                    string value = element.GetAttribute("value");
                    if (field.required)
                    {
                        // A required field that is prefilled with any text counts as valid at
                        // first; the type checks apply only once an event fires.
                        m_cdfFieldsUpdate.Add(field.id, string.IsNullOrEmpty(value) ? false : true);
                    }
                    else
                    {
                        m_cdfFieldsUpdate.Add(field.id, true);
                    }
                    // Add throws on a repeated field id; the catch below then logs it, and the
                    // steps after this loop do not run.
                    m_cdfFieldsInfo.Add(field.id, field);
                }
                // Applies the starting validity: with no tracked fields Submit stays enabled, and
                // with an empty required field it is disabled.
                EnableSubmitButton();

                // remove the html file after msg is displayed and user input data is recorded
                string eumPublicDirPath = Environment.ExpandEnvironmentVariables(EUM_PUBLIC_DIR);
                string htmlPath = GetHtmlPath(eumPublicDirPath);
                if (htmlPath != null && File.Exists(htmlPath))
                {
                    // The page is already loaded into the browser, so its temporary file is no
                    // longer needed.
                    File.Delete(htmlPath);
                }

                HtmlElementCollection elements = this.webBrowser.Document.GetElementsByTagName("a");
                for (int i = 0; i < elements.Count; ++i)
                {
                    if (!string.IsNullOrEmpty(elements[i].GetAttribute("href")))
                    {
                        // Only anchors with a non-empty href are hooked; other anchors are left as
                        // they are.
                        elements[i].Click += new HtmlElementEventHandler(HandleHyperLinkClick);
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Set body style exception actionUid {0}, error {1}", m_actionUid, ex.Message);
            }
        }

        private void FrmBasicMessageTemplate_Paint(object sender, PaintEventArgs e)
        {
            // Add a border to main window
            ControlPaint.DrawBorder3D(e.Graphics, this.ClientRectangle, Border3DStyle.Flat);
        }

        private void EnableSubmitButton()
        {
            bool enabled = true;
            // Stops at the first invalid field; one false value is enough to disable Submit.
            foreach (KeyValuePair<string, bool> pair in m_cdfFieldsUpdate)
            {
                if (pair.Value == false)
                {
                    enabled = false;
                    break;
                }
            }
            this.btnSubmit.Enabled = enabled;
        }

        private void HandleHyperLinkClick(object sender, HtmlElementEventArgs e)
        {
            try
            {
                // Cancels the browser's own navigation. AllowNavigation is also off, so links open
                // only through the confirmation below.
                e.ReturnValue = false;
                HtmlElement element = (HtmlElement)sender;
                string hyperLink = element.GetAttribute("href");
                if (string.IsNullOrEmpty(hyperLink))
                {
                    return;
                }
                Uri linkUri;
                // Only absolute http, https and mailto links go on; relative links such as
                // "page.html" and other schemes are dropped silently.
                if (!Uri.TryCreate(hyperLink, UriKind.Absolute, out linkUri) ||
                    (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps && linkUri.Scheme != Uri.UriSchemeMailto))
                {
                    return;
                }
                var res = MessageBox.Show("You are about to open the link in the default browser. Click \"OK\" to proceed.\n\n" + "Redirecting to: " + hyperLink, "", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);

                if (res == DialogResult.OK)
                {
                    // Hands the URI to the shell, which opens it in the default browser or mail
                    // client.
                    Process.Start(linkUri.AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Handle hyper link click exception actionUid {0}, error {1}", m_actionUid, ex.Message);
            }
        }
        private void HandleInputChange(HtmlElement element)
        {
            string id = element.Id;
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // Elements that are not tracked data fields, such as ones with no id or an id absent
            // from the dictionary, are ignored.
            if (!m_cdfFieldsUpdate.ContainsKey(id))
            {
                return;
            }
            string value = element.GetAttribute("value");
            bool valid = false;
            // Whitespace-only input counts as empty, so "   " in a required field is invalid.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(value.Trim()))
            {
                value = "";
            }
            if (!string.IsNullOrEmpty(value))
            {
                // Date and Email values are checked by EumUtils, and other field types accept any
                // non-empty text.
                if (m_cdfFieldsInfo[id].type.Equals("Date"))
                {
                    valid = m_eumUtils.IsDateValid(value);
                }
                else if (m_cdfFieldsInfo[id].type.Equals("Email"))
                {
                    valid = m_eumUtils.IsEmailValid(value);
                }
                else
                {
                    valid = true;
                }
            }
            else
            {
                // An empty value is valid only when the field is optional.
                valid = m_cdfFieldsInfo[id].required ? false : true;
            }
            // The error label is found by convention: field "email1" uses the element
            // "email1_errLabel".
            HtmlElement errorElement = this.webBrowser.Document.GetElementById(id + FrmBasicMessageTemplate.ERROR_LABEL_SUFFIX);
            if (errorElement != null)
            {
                bool showError = valid ? false : true;
                // An empty field never shows the error label, so an untouched required field shows
                // no error while still blocking Submit.
                if (string.IsNullOrEmpty(value.Trim()))
                {
                    showError = false;
                }
                // Setting "className" changes the element's CSS class, switching between visible
                // and hidden error styling.
                errorElement.SetAttribute("className", showError ? "error" : "error hidden");
            }
            m_cdfFieldsUpdate[id] = valid;
            EnableSubmitButton();
        }

        private void Element_KeyUp(object sender, HtmlElementEventArgs e)
        {
            try
            {
                HandleInputChange((HtmlElement)sender);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Handle key up exception actionUid {0}, error {1}", m_actionUid, ex.Message);
            }
        }

        private void Element_Click(object sender, HtmlElementEventArgs e)
        {
            try
            {
                HandleInputChange((HtmlElement)sender);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Handle mouse click exception actionUid {0}, error {1}", m_actionUid, ex.Message);
            }
        }

        private void Element_MouseLeave(object sender, HtmlElementEventArgs e)
        {
            try
            {
                HandleInputChange((HtmlElement)sender);
            }
            catch (Exception ex)
            {
                m_logger.Log(LogLevel.Error, "Handle mouse leave exception actionUid {0}, error {1}", m_actionUid, ex.Message);
            }
        }

        private void FrmBasicMessageTemplate_SizeChanged(object sender, EventArgs e)
        {
            // Before the first positioning, size changes are left alone.
            if (m_windowState != -1)
            {
                if (this.WindowState == FormWindowState.Minimized || this.WindowState == FormWindowState.Maximized)
                {
                    // Undoes minimize and maximize. In normal mode both return to Normal, and in
                    // FullScreen mode a minimize returns to Maximized.
                    this.WindowState = (FormWindowState)m_windowState;
                }
            }
        }
    }
}
