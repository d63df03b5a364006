/*
 * Drives an installer dialog loaded from XAML through an ILogicInterface for three start actions:
 * install, update and uninstall. Install runs when the user clicks the install button, while
 * update and uninstall start in the constructor. The logic runs on worker threads and reports back
 * through callback objects, whose handlers store state in fields and marshal their UI work onto
 * the UI thread with Application.Instance.Invoke. Prompts for workplace reuse, register options
 * and overwrite keep the logic's answer callback in a field until a button hands the user's choice
 * back. A task gate holds the reuse prompt until register options are confirmed.
 * HandleInstallerComplete interprets the exit code and sets the flags that decide whether the
 * window may close.
 */
using Eto.Forms;
using Eto.Drawing;
using ZenmeRa.Models;
using ZenmeRa.Helpers;
using System;
using Eto.Serialization.Xaml;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FendeLia.General.Logging;
using FendeLia.General.Helper;
using System.Collections;

namespace DaltaLor
{
    public class MainForm : Dialog
    {
        /// <summary>
        /// Binding source for the installation-path label, the admin checkbox, the folder icon and
        /// the spacer. It wraps the same logic object, so these bindings reflect the logic's path
        /// state.
        /// </summary>
        private readonly State bindState;
        /// <summary>
        /// Non-null only while the workplace-reuse prompt waits for an answer. DisplayInstallStatus
        /// reads it to avoid overwriting the prompt's heading, and the reuse buttons call it once
        /// and then clear it.
        /// </summary>
        private Action<int?> apidChosenCallback = null;
        /// <summary>
        /// Last status reported by the logic. The prompt handlers replay it through
        /// DisplayInstallStatus after a prompt closes, so the progress text returns. It is cleared
        /// when the run completes.
        /// </summary>
        private InstallerStatus? lastInstallStatus = null;
        /// <summary>
        /// Kept so MainForm_Closing can show the missing-admin notice for the update permission
        /// failure.
        /// </summary>
        private InstallerExitcode? lastExitCode = null;
        private Action<RegisterOptions> registerOptionsChosenCallback = null;
        /// <summary>
        /// Set by the first register-options request and never reset here, so later workplace
        /// prompts always wait on the current gate.
        /// </summary>
        private bool isRegisterOptionsPromptRequested = false;
        /// <summary>
        /// Gate for one prompt. RegisterOptionsDone awaits it, and EndRegisterOptionsProcedure
        /// completes it. This keeps the workplace-reuse prompt from showing until the register options are
        /// confirmed.
        /// </summary>
        private TaskCompletionSource<bool> registerOptionsCompletionSource = new TaskCompletionSource<bool>();

        private readonly ILogicInterface logic;
        private readonly StartAction startAction;
        /// <summary>
        /// The controls are assigned by XamlReader.Load in the constructor. Until then, these
        /// fields hold their default null.
        /// </summary>
        private readonly Button installButton = default, apidReuseNoButton = default, apidReuseYesButton = default,
            ignoreOverwriteNoButton = default, ignoreOverwriteYesButton = default, registerOptionsConfirmButton = default, confirmHintButton = default,
            clientCertButton = default;
        private readonly StackLayout rootStackLayout = default, userareaStackLayout = default, logoStackLayout = default, headerStackLayout = default,
            apidReuseStackLayout = default, registerOptionsStackLayout = default, ignoreOverwriteStackLayout = default, hintPromptStackLayout = default,
            optionsStackLayout = default, innerOptionsStackLayout = default, serverUrlStackLayout = default, clientCertStackLayout = default;
        private readonly TableLayout pathOptionsTableLayout = default;
        private readonly CheckBox pathOptionsEnableCheckBox = default;
        private readonly TextBox usernameBox = default, serverUrlBox = default;
        private readonly PasswordBox passwordBox = default;
        private readonly Label
            installationPathHeaderlineLabel = default, userareaBlankTopLabel = default, usernameBoxLabel = default, passwordBoxLabel = default,
            clientCertLabel = default, progressLabel = default, numericalProgressLabel = default, userareaTopLabel = default, headingLabel = default,
            headerSubtextLabel = default, hintLabel = default, clientCertOrLabel = default, ignoreOverwriteLabel = default, versionIdLabel = default;
        private readonly ImageView brandImageView = default, folderImageView = default, languageImageView = default,
            clientCertOkImageView = default;
        private readonly ListBox apidReuseListBox = default;
        private readonly ComboBox clientCertComboBox = default;
        private readonly CheckBox registerOptionsMulticlientCheckBox = default;
        private readonly Panel spacingPanel1 = default;

        /// <summary>
        /// True after any success code. MainForm_Closing then closes the window without asking.
        /// </summary>
        private bool installSuccess = false;
        /// <summary>
        /// Set when the run has failed in a way the user can't retry from this window.
        /// MainForm_Closing then lets the window close without a question.
        /// </summary>
        private bool installCannotContinue = false;
        /// <summary>
        /// Makes the admin default-folder warning in Install_Click a one-time stop. The second
        /// click proceeds, and picking a folder resets it.
        /// </summary>
        private bool installerWarnedAboutCustomUserInstallation = false;
        /// <summary>
        /// Version reported by the install's VersionAction. After a successful install it is
        /// written to config.
        /// </summary>
        private string versionString = null;
        /// <summary>
        /// Branding and UMS URL received during install. They are persisted together only after a
        /// successful install with a colorscheme present.
        /// </summary>
        private Colorscheme colorscheme = null;
        private string umsUrl = null;
        /// <summary>
        /// While true, Install_Click reads the chosen system certificate from the combo box.
        /// ToggleDisplayUsernameArea also uses it to show the certificate controls again.
        /// </summary>
        private bool clientCertPathSelectionActive = false;
        /// <summary>
        /// Shown in the version label and in the double-click info box. It comes only from the
        /// public setters.
        /// </summary>
        private string installerVersionString;
        private int? installerApiVersionNumber;

        /// <summary>
        /// Starts at 1 so that the constructor's NextLanguage call moves to index 2 modulo the list
        /// length. For example, with three languages the dialog opens on the third entry, and with
        /// two it opens on the first.
        /// </summary>
        private int languageIndex = 1;

        /// <summary>
        /// The order matters. XamlReader.Load must fill the control fields before any of them is
        /// touched, and the language texts are set before update or uninstall replace the top
        /// label.
        /// </summary>
        public MainForm(ILogicInterface logic, StartAction startAction, Startoptions startOptions)
        {
            this.logic = logic;
            this.bindState = new State(logic);
            this.startAction = startAction;
            XamlReader.Load(this);

            // Bindings and visibility depend on the start options and on whether the process is
            // elevated.
            InitializeGuiElements(startOptions);
            // Advances once from the initial index and applies the translated texts to all fixed
            // labels.
            NextLanguage();
            // For update and uninstall, this starts background work right away, so callbacks may
            // arrive as soon as the constructor returns.
            InitializeForStartupAction(startAction, startOptions.configArgs);
        }

        /// <summary>
        /// Sets up pointer cursors and the click workaround for the two image buttons. It also
        /// binds the path controls to bindState and sets the install button as the Enter default.
        /// </summary>
        private void InitializeGuiElements(Startoptions startOptions)
        {
            this.folderImageView.Cursor = new Cursor(CursorType.Pointer);
            this.languageImageView.Cursor = new Cursor(CursorType.Pointer);
            // Gtk hands the MouseUp only to a control that took the MouseDown.
            this.folderImageView.MouseDown += (sender, e) => e.Handled = true;
            this.languageImageView.MouseDown += (sender, e) => e.Handled = true;

            // Seeds the multi-user flag before the bindings below, so the checkbox and the
            // dependent controls start in the preselected state.
            this.bindState.MultiUserInstallation = startOptions.IsAdminInstallationPreselected;
            // The path preview line is shown only to an elevated process, because only then can
            // the folder be chosen directly.
            this.installationPathHeaderlineLabel.Visible = this.logic.IsAdministrator();
            this.installationPathHeaderlineLabel.Bind(l => l.Text, this.bindState, b => b.InstallationPathPreview);
            // The admin-installation checkbox is offered only for a fresh install run by an
            // administrator.
            this.pathOptionsEnableCheckBox.Visible = this.startAction == StartAction.Install && logic.IsAdministrator();
            this.pathOptionsEnableCheckBox.Bind(c => c.Checked, this.bindState, f => f.MultiUserInstallation);
            // The folder icon and the spacer switch with the multi-user state. The spacer fills
            // the gap when the multi-user option is off.
            this.folderImageView.Bind(c => c.Visible, bindState, f => f.MultiUserInstallationOrNoAdmin);
            this.spacingPanel1.Bind(c => c.Visible, bindState, f => !f.MultiUserInstallation);
            this.DefaultButton = installButton;
            this.ShowInTaskbar = true;
        }

        /// <summary>
        /// A null argument stores null but leaves the label text from XAML unchanged.
        /// </summary>
        public void SetVersionString(string versionString = null)
        {
            this.installerVersionString = versionString;
            if (this.installerVersionString != null)
                this.versionIdLabel.Text = this.installerVersionString;
        }

        /// <summary>
        /// Only stored. It is read back when the version label is double-clicked.
        /// </summary>
        public void SetInstallerApiVersion(int? apiVersion = null)
        {
            this.installerApiVersionNumber = apiVersion;
        }

        /// <summary>
        /// Routes the three start actions. Install only prepares the credentials area and waits for
        /// a click, while update and uninstall begin immediately on a worker task and hide the
        /// credentials.
        /// </summary>
        private void InitializeForStartupAction(StartAction startupAction, IReadOnlyDictionary<string, string> startArgs)
        {
            switch (startupAction)
            {
                case StartAction.Install:
                    // Install shows and enables the username, password and install controls for
                    // input.
                    ToggleDisplayUsernameArea(true);
                    ToggleEnableUsernameArea(true);
                    break;
                case StartAction.Update:
                    ToggleDisplayUsernameArea(false);
                    userareaTopLabel.Text = T("INSTALLINGUPDATE") + "...";
                    // A missing key yields null for the version and update id. Offline mode is on
                    // only when the argument is exactly "1", so "true" or "0" leave it off.
                    string version = startArgs.ContainsKey("updateversion") ? startArgs["updateversion"] : null;
                    string updateid = startArgs.ContainsKey("updateid") ? startArgs["updateid"] : null;
                    bool offlineMode = startArgs.ContainsKey("offlinemode") && startArgs["offlinemode"] == "1";
                    Logger.I($"Invoking update installation, updating to version {version}, updateid {updateid}, " +
                        $"offlinemode={offlineMode}", "GUI");
                    // Runs off the UI thread. The callbacks passed here marshal their own UI work,
                    // and completion is sent back through Invoke.
                    Task.Run(async () =>
                    {
                        InstallerExitcode exitCode = await logic.Update(version: version,
                            offlineMode: offlineMode,
                            localMode: false,
                            startArgs: startArgs,
                            callbacks: new UpdateCallbacks
                            {
                                BrandAction = SetColorscheme,
                                DownloadProgressAction = DisplayProgressAction,
                                StatusCallback = DisplayInstallStatus
                            });
                        // The version is recorded only after a successful update. Failure to
                        // write it is only logged, and completion continues.
                        if (exitCode == InstallerExitcode.UpdateSuccess)
                        {
                            try
                            {
                                logic.WriteVersionToConfig(version);
                            }
                            catch (Exception ex)
                            {
                                Logger.W($"Could not write version number {version} to config: {ex}", "GUI");
                            }
                        }
                        // Completion handling touches controls, so it must run on the UI thread.
                        // The update id lets StartTalroliaAndQuit know which update finished.
                        Application.Instance.Invoke(() => HandleInstallerComplete(exitCode, updateid));
                    });
                    break;
                case StartAction.Uninstall:
                    ToggleDisplayUsernameArea(false);
                    userareaTopLabel.Text = T("UNINSTALLING");
                    Logger.I($"Invoking uninstallation", "GUI");
                    // Uninstall reports only status changes, with no branding or progress.
                    Task.Run(async () =>
                    {
                        InstallerExitcode exitCode = await logic.Uninstall(startArgs, new UninstallationCallbacks
                                                        {
                                                            StatusCallback = DisplayInstallStatus
                                                        });
                        // Completion is marshalled back to the UI thread with the exit code, and
                        // no update id is passed.
                        Application.Instance.Invoke(() => HandleInstallerComplete(exitCode));
                    });
                    break;
                // Unknown start actions only log a warning and leave the dialog idle.
                default:
                    Logger.W($"Invalid state at InitializeForStartupAction {startupAction}", "GUI");
                    break;

            }
        }
        #region Events

        /// <summary>
        /// Decides whether the window may close. An unrecoverable state always closes, an
        /// unfinished update never does, and an unfinished install or uninstall asks first with No
        /// as the default. After success, none of the branches apply, so the window closes.
        /// </summary>
        private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (installCannotContinue)
            {
                Logger.D($"Closing window, cannot continue installation/update/uninstallation anyway");
                // Before closing after a failed update caused by missing admin rights, the user
                // gets an explanatory notice.
                if(lastExitCode == InstallerExitcode.PermissionCheckFailedNoAdminUpdate)
                {
                    MessageBox.Show(T("UPDATEFAILEDADMINMISSINGTEXT"),
                        T("UPDATEFAILEDADMINMISSINGTITLE"),
                        MessageBoxType.Information);
                }
            }
            else if (startAction == StartAction.Update && !installSuccess)
            {
                // An unfinished update cannot be closed by the user at all.
                Logger.D($"Disallow MainForm_Closing, update in progress");
                e.Cancel = true;
            }
            else if (!installSuccess)
            {
                Logger.D($"Attempt MainForm_Closing, asking user");
                if (MessageBox.Show(T("CANCELINSTALLATIONQUESTION"),
                    T("CANCELINSTALLATION"),
                    MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.No) != DialogResult.Yes)
                {
                    // Any answer other than Yes, including closing the message box, keeps the
                    // window open.
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Ends the whole process on every platform except macOS.
        /// </summary>
        private void MainForm_Closed(object sender, EventArgs e)
        {
            Logger.D($"Closed main form");
            if (!logic.OnMacOs())
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Validates the input in a fixed order and stops at the first failed check. It then runs
        /// the install on a worker thread with callbacks for branding, status, version, prompts and
        /// progress. On success it persists the version and branding before handing the exit code
        /// to HandleInstallerComplete.
        /// </summary>
        private async void Install_Click(object sender, EventArgs e)
        {
            string username = usernameBox.Text;
            string password = passwordBox.Text;
            string customServerUrl = null;

            // The combo key is the certificate's list index as text, so parsing it returns the
            // index that was used when the list was filled. A parse failure or a rejection by the
            // logic leaves the install to continue without this certificate.
            if (clientCertPathSelectionActive)
            {
                if (int.TryParse(clientCertComboBox.SelectedKey, out int selectedCertId))
                {
                    try
                    {
                        logic.SetUserSuppliedClientcert(selectedCertId);
                    }
                    catch (Exception ex)
                    {
                        Logger.W($"Unable to set user supplied certificate serial. Error: {ex.Message}");
                    }
                }
            }

            // A blank or whitespace box means no custom server. Otherwise the text is normalized
            // to an https URL and written back, so the user sees what will be used.
            if (!string.IsNullOrWhiteSpace(this.serverUrlBox?.Text))
            {
                customServerUrl = UrlHelper.NormalizeUrl(this.serverUrlBox.Text, UrlHelper.ProtocolPrefix.Https);
                this.serverUrlBox.Text = customServerUrl;
            }

            // Usernames of one or two characters and empty passwords are rejected before any
            // network work. For example, "ab" fails and "abc" passes.
            if (username.Length <= 2 || password.Length < 1)
            {
                this.progressLabel.Text = T("ERRORWRONGCREDENTIALS");
                this.progressLabel.TextColor = Colors.OrangeRed;
                this.usernameBox.Focus();
            }
            else if (customServerUrl != null && !logic.CheckUrlValidity(customServerUrl))
            {
                // The normalized URL is checked only when one was entered.
                this.progressLabel.Text = T("ERRORWRONGSERVERURL");
                this.progressLabel.TextColor = Colors.OrangeRed;
                this.serverUrlBox.Focus();
            }
            else if (logic.IsAdministrator() && !logic.IsCustomInstallationFolder() && !this.installerWarnedAboutCustomUserInstallation)
            {
                // An administrator who kept the default folder is warned once in yellow and must
                // click again to proceed. The flag makes the second click skip this branch.
                this.progressLabel.Text = T("WARNINGCUSTOMFOLDERADMIN");
                this.progressLabel.TextColor = Colors.Yellow;
                this.usernameBox.Focus();
                this.installerWarnedAboutCustomUserInstallation = true;
            }
            else
            {
                // Task.Run keeps the blocking install off the UI thread. Every callback below may
                // be invoked from that worker, and each handler marshals its own UI work.
                InstallerExitcode exitCode = await Task.Run(() => logic.Install(username, password, customServerUrl,
                        new InstallationCallbacks
                        {
                            BrandAction = SetColorscheme,
                            StatusCallback = DisplayInstallStatus,
                            VersionAction = this.DisplayVersion,
                            ApidAction = StartApidReregisterProcedure,
                            DownloadProgressAction = DisplayProgressAction,
                            UmsUrlAction = this.SetUmsUrl,
                            RegisterOptionsAction = StartRegisterOptionsProcedure,
                            IgnoreOverwriteAction = StartIgnoreOverwriteProcedure
                        }
                        ));
                // Runs only when the install succeeded and a version was reported. A write failure
                // is logged, and completion continues.
                if (exitCode == InstallerExitcode.InstallSuccess && versionString != null)
                {
                    // Write LC version to config so LC does not ask to update if not yet restarted by the installer.
                    try
                    {
                        logic.WriteVersionToConfig(versionString);
                    }
                    catch (Exception ex)
                    {
                        Logger.W($"Could not write version number {versionString} to config: {ex}", "GUI");
                    }
                }
                if (exitCode == InstallerExitcode.InstallSuccess && colorscheme != null)
                {
                    // Write colorscheme to cache
                    try
                    {
                        // Colorscheme and UMS URL are written together. The UMS URL may still be
                        // null if it was never reported.
                        logic.WriteToConfig(this.colorscheme.ToString(), umsUrl);
                    }
                    catch (Exception ex)
                    {
                        Logger.W($"Could not write colorscheme/umsurl {umsUrl} to config: {ex}", "GUI");
                    }
                }

                // Reached for failures as well as successes. HandleInstallerComplete decides what
                // the UI does next.
                HandleInstallerComplete(exitCode);
            }
        }

        private void DisplayServerUrlTextbox(bool display = true)
        {
            if (!display)
            {
                // Hide https:// textbox
                userareaBlankTopLabel.Visible = true;
                // Hiding leaves the box's text unchanged, so a typed URL survives.
                serverUrlStackLayout.Visible = false;
            }
            else
            {
                // Show https:// textbox
                serverUrlBox.Text = IsManualServerUrlSet() ? serverUrlBox.Text : "https://";
                userareaBlankTopLabel.Visible = false;
                serverUrlStackLayout.Visible = true;
            }
        }

        /// <summary>
        /// Shows or hides the certificate area and always hides the success tick. When shown, the
        /// combo box is refilled from the system certificate list.
        /// </summary>
        private void DisplayClientCertificateButton(bool display = true, bool keepSelectionFlag = false)
        {
            // With keepSelectionFlag set, the current flag is kept. Otherwise, showing or hiding the
            // certificate controls marks the selection as active. Install_Click only reads the
            // combo box while this flag is true.
            this.clientCertPathSelectionActive = !keepSelectionFlag || this.clientCertPathSelectionActive;
            this.clientCertStackLayout.Visible = display;
            this.clientCertOkImageView.Visible = false;

            if (display)
            {
                // Clearing first keeps repeated calls from duplicating entries.
                this.clientCertComboBox.Items.Clear();

                IList<string> certs = null;

                try
                {
                    certs = logic.GetSystemCertificateList();

                    for (int i = 0; i < certs.Count; i++)
                    {
                        // Each entry's key is its index as text, for example "0" for the first
                        // certificate, which Install_Click parses back to an int.
                        this.clientCertComboBox.Items.Add(certs[i], $"{i}");
                    }
                }
                catch (Exception ex)
                {
                    // If listing fails, the error is only logged and the combo box ends up hidden
                    // unless some entries were read before the failure.
                    Logger.D("Cannot ready system certificates, error: " + ex.Message);
                }

                // The "or" label and the combo box appear only when at least one certificate was
                // listed, so only the file-chooser button remains otherwise.
                this.clientCertOrLabel.Visible = certs != null && certs.Count > 0;
                this.clientCertComboBox.Visible = certs != null && certs.Count > 0;
            }
            else
            {
                // Hide cert list and "or" label
                this.clientCertOrLabel.Visible = false;
                this.clientCertComboBox.Visible = false;
            }
        }

        /// <summary>
        /// Dismisses the connection hint and brings back the credentials area so the user can
        /// retry.
        /// </summary>
        private void ConfirmHint_Click(object sender, EventArgs e)
        {
            hintPromptStackLayout.Visible = false;
            ToggleDisplayUsernameArea(true);
        }
        
        /// <summary>
        /// Turns an exit code into UI state. Both success codes show success and try to launch the
        /// installed program, and uninstall success stays open for closing. A handed-off uninstall
        /// exits at once. Every other code is an error whose handling depends on the start action
        /// and the code.
        /// </summary>
        private void HandleInstallerComplete(InstallerExitcode exitCode, string updateId = null)
        {
            // The previous status is dropped so no prompt handler replays it after completion.
            lastExitCode = exitCode;
            lastInstallStatus = null;
            numericalProgressLabel.Visible = false;
            switch (exitCode)
            {
                case InstallerExitcode.UpdateSuccess:
                case InstallerExitcode.InstallSuccess:
                    progressLabel.Text = T("INSTALLSUCCESS");
                    progressLabel.TextColor = Colors.Green;
                    installSuccess = true;

                    // The callback shows a notice if the program can't be started. The window
                    // closes only when the logic reports true, and installSuccess is already set
                    // so MainForm_Closing lets it close.
                    if (logic.StartTalroliaAndQuit(() => MessageBox.Show(T("LCSTARTNOTPOSSIBLE"), MessageBoxType.Information),
                            exitCode == InstallerExitcode.UpdateSuccess, updateId))
                    {
                        Close();
                    }
                    break;
                case InstallerExitcode.UninstallSuccess:
                    progressLabel.Text = T("UNINSTALLSUCCESS");
                    progressLabel.TextColor = Colors.Green;
                    userareaTopLabel.Visible = false;
                    installSuccess = true;
                    break;
                case InstallerExitcode.UninstallContinuedInNewProcess:
                    // The uninstall continues in another process, so this one ends without closing
                    // the window.
                    Environment.Exit(0);
                    break;
                default:
                    // A failure while the workplace prompt is open closes the prompt. The stored
                    // callback is left as is.
                    if (this.apidChosenCallback != null)
                    {
                        EndApidReregisterProcedure();
                    }

                    // An install failure re-enables the credentials for another try. Update and
                    // uninstall failures can't be retried here, so the window is marked closable.
                    if (startAction == StartAction.Install)
                    {
                        ToggleEnableUsernameArea(true);
                        userareaTopLabel.Text = String.Empty;
                        usernameBox.Focus();
                    }
                    else
                    {
                        userareaTopLabel.Text = T("ERROR");
                        installCannotContinue = true;
                    }
                    // The logic supplies the user-facing text for each failure code.
                    progressLabel.Text = logic.GetMsgForExitcode(exitCode);
                    switch (exitCode)
                    {
                        case InstallerExitcode.ClientCertRequired:
                            // The certificate area is shown so the user can pick a client
                            // certificate before retrying.
                            DisplayClientCertificateButton();
                            break;
                        case InstallerExitcode.ConnectionCheckGlobalUrlFailed:
                            // A failure of the global connection check offers a custom server URL
                            // and focuses it.
                            DisplayServerUrlTextbox();
                            serverUrlBox.Focus();
                            break;
                        case InstallerExitcode.ConnectionCheckFailed:
                            // Hiding the credentials clears the progress text set above, so the
                            // hint panel carries the message. It lists the manual server URL if
                            // one is set, or a fixed set of hosts otherwise, each on port 443.
                            ToggleDisplayUsernameArea(false);
                            hintPromptStackLayout.Visible = true;
                            if (IsManualServerUrlSet())
                                hintLabel.Text = T("ERROREDCONNECTIONS") + Environment.NewLine + Environment.NewLine + serverUrlBox.Text + " (TCP Port 443)";
                            else
                                hintLabel.Text = T("ERROREDCONNECTIONS")
                                    + Environment.NewLine
                                    + Environment.NewLine + "results-portal.example (TCP Port 443)"
                                    + Environment.NewLine + "ums.results-portal.example (TCP Port 443)" 
                                    + Environment.NewLine + "Labapp-Webserver (TCP Port 443)";
                            this.confirmHintButton.Focus();
                            break;
                        case InstallerExitcode.PermissionCheckFailed:
                        case InstallerExitcode.PermissionCheckFailedNoAdminUpdate:
                            // Permission failures also block an install retry, because the window
                            // is marked closable.
                            installCannotContinue = true;
                            break;
                        default:
                            break;
                    }
                    // Every error code ends in orange-red text.
                    progressLabel.TextColor = Colors.OrangeRed;
                    break;
            }
        }

        /// <summary>
        /// Only stored. It is written to config with the colorscheme after a successful install.
        /// </summary>
        private void SetUmsUrl(string url)
        {
            this.umsUrl = url;
        }

        /// <summary>
        /// Set branding.
        /// Gets the passed BrandResponse object and sets UI colors accordingly.
        /// </summary>
        /// <param name="brand">BrandResponse object</param>
        private void SetColorscheme(Colorscheme brand)
        {
            // Stored before marshalling, so Install_Click can persist it after success even if
            // applying the colors fails.
            this.colorscheme = brand;
            // only perform Gui stuff when switched to thread gui
            // ReSharper disable once AccessToModifiedClosure
            Application.Instance.Invoke(() =>
            {
                try
                {
                    // The colors are applied in three independent groups, each only when all its
                    // required fields are present. A parse error stops the remaining assignments
                    // and is only logged, so part of the branding may already be applied.
                    if (brand.Button != null && brand.Background != null && brand.Highlight != null)
                    {
                        this.userareaStackLayout.BackgroundColor = Color.Parse(brand.Button);
                        this.rootStackLayout.BackgroundColor = Color.Parse(brand.Button);

                        this.headerStackLayout.BackgroundColor = Color.Parse(brand.Background);
                        this.logoStackLayout.BackgroundColor = Color.Parse(brand.Background);
                        this.optionsStackLayout.BackgroundColor = Color.Parse(brand.Background);

                        this.installButton.BackgroundColor = Color.Parse(brand.Button);
                        // Text colors follow the current enabled state, white when enabled and
                        // dark gray when disabled, matching ToggleEnableUsernameArea.
                        this.installButton.TextColor = installButton.Enabled ? Colors.White : Colors.DarkGray;

                        this.apidReuseNoButton.BackgroundColor = Color.Parse(brand.Button);
                        this.apidReuseNoButton.TextColor = apidReuseNoButton.Enabled ? Colors.White : Colors.DarkGray;
                        this.apidReuseYesButton.BackgroundColor = Color.Parse(brand.Button);
                        this.apidReuseYesButton.TextColor = apidReuseYesButton.Enabled ? Colors.White : Colors.DarkGray;

                        this.ignoreOverwriteNoButton.BackgroundColor = Color.Parse(brand.Button);
                        this.ignoreOverwriteNoButton.TextColor = ignoreOverwriteNoButton.Enabled ? Colors.White : Colors.DarkGray;
                        this.ignoreOverwriteYesButton.BackgroundColor = Color.Parse(brand.Button);
                        this.ignoreOverwriteYesButton.TextColor = ignoreOverwriteYesButton.Enabled ? Colors.White : Colors.DarkGray;

                        this.versionIdLabel.TextColor = Color.Parse(brand.Highlight);

                        this.registerOptionsConfirmButton.BackgroundColor = Color.Parse(brand.Button);
                        this.registerOptionsConfirmButton.TextColor = Colors.White;
                    }
                    if (brand.Text != null && brand.Textbackground != null && brand.Headertext != null)
                    {
                        this.usernameBox.TextColor = Color.Parse(brand.Text);
                        this.usernameBox.BackgroundColor = Color.Parse(brand.Textbackground);

                        this.passwordBox.TextColor = Color.Parse(brand.Text);
                        this.passwordBox.BackgroundColor = Color.Parse(brand.Textbackground);

                        this.headingLabel.TextColor = Color.Parse(brand.Headertext);
                        this.headerSubtextLabel.TextColor = Color.Parse(brand.Headertext);
                    }

                    if (brand.LogoBase64 != null)
                    {
                        // The logo arrives as base64 image bytes and is decoded into a bitmap. A
                        // bad string or image lands in the catch below.
                        this.brandImageView.Image = new Bitmap(Convert.FromBase64String(brand.LogoBase64));
                    }
                }
                catch (Exception ex)
                {
                    Logger.W($"SetColorscheme failed {ex}", "GUI");
                }
            });
        }

        /// <summary>
        /// Records the status for later replay and marshals a status update onto the UI thread.
        /// Every status disables the credentials and hides the path and language controls, and
        /// statuses without a case show their enum name.
        /// </summary>
        private void DisplayInstallStatus(InstallerStatus status)
        {
            this.lastInstallStatus = status;
            Application.Instance.Invoke(() =>
            {
                // Disabling keeps the current progress text, which is replaced right after.
                ToggleEnableUsernameArea(false);
                switch (status)
                {
                    case InstallerStatus.DownloadingTalrolia:
                        this.progressLabel.Text = $"{T("STATUSDOWNLOAD")}...";
                        break;
                    case InstallerStatus.BackingupInstallation:
                        this.progressLabel.Text = $"{T("STATUSBACKUP")}...";
                        break;
                    case InstallerStatus.Registering:
                        this.progressLabel.Text = $"{T("STATUSREGISTER")}...";
                        break;
                    case InstallerStatus.Unzipping:
                        this.progressLabel.Text = $"{T("STATUSUNPACK")}...";
                        break;
                    case InstallerStatus.RollingBack:
                        this.progressLabel.Text = $"{T("STATUSROLLBACK")}...";
                        break;
                    case InstallerStatus.DeletingBackupInstallation:
                        this.progressLabel.Text = $"{T("STATUSDELETEOLDLC")}...";
                        break;
                    case InstallerStatus.DeletingInstallerFiles:
                        this.progressLabel.Text = $"{T("STATUSDELETEINSTALLZIP")}...";
                        break;
                    case InstallerStatus.GettingVersionForUser:
                        this.progressLabel.Text = $"{T("STATUSQUERYUSERVERSION")}...";
                        break;
                    case InstallerStatus.GettingCustomerserverUrl:
                        this.progressLabel.Text = $"{T("STATUSQUERYSERVERURL")}...";
                        break;
                    case InstallerStatus.CheckingOpenConnections:
                        this.progressLabel.Text = $"{T("STATUSCONNTEST")}...";
                        break;
                    case InstallerStatus.SettingRights:
                        this.progressLabel.Text = $"{T("STATUSSETTINGRIGHTS")}...";
                        break;
                    case InstallerStatus.WritingOsProgramEntryAndLinks:
                    case InstallerStatus.WritingOsAutostartEntry:
                        this.progressLabel.Text = $"{T("STATUSWRITELINKS")}...";
                        break;
                    case InstallerStatus.CheckingSystem:
                        this.progressLabel.Text = $"{T("STATUSCHECKSYSTEM")}...";
                        break;
                    case InstallerStatus.LoadingNewSettings:
                        this.progressLabel.Text = $"{T("STATUSLOADINGNEWSETTINGS")}...";
                        break;
                    case InstallerStatus.WaitingForUserInput:
                        this.progressLabel.Text = $"{T("STATUSWAITINGFORUSERINPUT")}...";
                        break;
                    case InstallerStatus.Unknown:
                        this.progressLabel.Text = $"...";
                        break;
                    case InstallerStatus.Complete:
                        this.progressLabel.Text = $"{T("STATUSCOMPLETE")}...";
                        break;
                    case InstallerStatus.CheckingDirectoryStatus:
                        this.progressLabel.Text = $"{T("STATUSCHECKINGDIRECTORYSTATUS")}...";
                        break;
                    case InstallerStatus.CheckingConflictProcesses:
                        this.progressLabel.Text = $"{T("STATUSCHECKINGCONFLICTPROCESSES")}...";
                        break;
                    case InstallerStatus.RemovingFiles:
                        this.progressLabel.Text = $"{T("STATUSREMOVINGFILES")}...";
                        break;
                    case InstallerStatus.CleanupTempFiles:
                        this.progressLabel.Text = $"{T("STATUSCLEANUPTEMPFILES")}...";
                        break;
                    default:
                        this.progressLabel.Text = $"{status}...";
                        break;
                }
                languageImageView.Visible = false;
                folderImageView.Visible = false;
                installationPathHeaderlineLabel.Visible = false;
                pathOptionsEnableCheckBox.Visible = false;
                // The percentage label is shown only while downloading. DisplayProgressAction
                // updates its text.
                numericalProgressLabel.Visible = status == InstallerStatus.DownloadingTalrolia;
                progressLabel.TextColor = Colors.White;
                // While the workplace prompt is open its heading stays in place. Otherwise the
                // label names the running action, or is emptied once the status is Complete.
                if (this.apidChosenCallback == null)
                {
                    userareaTopLabel.Text = status == InstallerStatus.Complete ? String.Empty :
                        $"{(startAction == StartAction.Update ? T("UPDATE") : startAction == StartAction.Uninstall ? T("UNINSTALLATION") : T("INSTALLATION"))} {T("INPROGRESS")}...";
                }
            });
        }

        /// <summary>
        /// Turns a fraction into a percentage rounded to the nearest 5. For example, 0.437 becomes
        /// 43.7, then 8.74, which rounds to 9, giving "45%". Math.Round rounds exact halves to the
        /// even value.
        /// </summary>
        private void DisplayProgressAction(float progress)
        {
            progress *= 100f;
            progress = (float)Math.Round((progress / 5f)) * 5;
            Application.Instance.Invoke(() =>
            {
                this.numericalProgressLabel.Text = $"{progress:0}%";
            });
        }

        /// <summary>
        /// Called from the install worker with the answer callback and the candidate ids. The
        /// callback is stored at once, so DisplayInstallStatus stops touching the heading even
        /// before the prompt appears.
        /// </summary>
        private void StartApidReregisterProcedure(Tuple<Action<int?>, ICollection<int>> data)
        {
            this.apidChosenCallback = data.Item1;
            ICollection<int> apids = data.Item2;
            // We need to perform GUI stuff on MainThread, so run on Eto.App (thread.run only runs on other thread!)
            Application.Instance.Invoke(async () =>
            {
                // Invoke returns when this lambda reaches its first await. The reuse prompt then
                // waits until any pending register-options prompt is confirmed.
                await RegisterOptionsDone();
                DisplayReregisterProcedure();
                // Ids are boxed to objects for the list box. If a selection already exists, the
                // Yes button is enabled as if the user had picked it.
                this.apidReuseListBox.DataStore = apids.Cast<Object>();
                if (this.apidReuseListBox.SelectedValue != null)
                {
                    ApidReuseListBox_SelectedIndexChanged(null, null);
                }
            });
        }

        /// <summary>
        /// Any selection enables Yes. DisplayReregisterProcedure disables it each time the prompt
        /// opens.
        /// </summary>
        private void ApidReuseListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.apidReuseYesButton.Enabled = true;
            this.apidReuseYesButton.TextColor = Colors.White;
        }

        /// <summary>
        /// Closes the reuse prompt and restores the credentials area and the progress heading. It
        /// returns the selected id, or null when the selected value is missing or not an int.
        /// </summary>
        private int? EndApidReregisterProcedure()
        {
            this.apidReuseStackLayout.Visible = false;
            ToggleDisplayUsernameArea(true);
            userareaTopLabel.Text = $"{(startAction == StartAction.Update ? T("UPDATE") : startAction == StartAction.Uninstall ? T("UNINSTALLATION") : T("INSTALLATION"))} {T("INPROGRESS")}...";
            if (this.apidReuseListBox.SelectedValue is int selectedApidReuseId)
            {
                return selectedApidReuseId;
            }
            return null;
        }

        private void ApidReuseNo_Click(object sender, EventArgs e)
        {
            // Declining sends null to the logic, then drops the callback so later statuses may
            // update the heading again.
            EndApidReregisterProcedure();
            apidChosenCallback(null);
            apidChosenCallback = null;
            // set GUI to standard installation procedure
            if (lastInstallStatus != null)
            {
                DisplayInstallStatus((InstallerStatus)lastInstallStatus);
            }
        }

        private void ApidReuseYes_Click(object sender, EventArgs e)
        {
            int? selectedApid = EndApidReregisterProcedure();
            // With no usable selection the prompt is shown again, and the callback stays stored
            // for the next answer.
            if (selectedApid == null)
            {
                DisplayReregisterProcedure();
                // should not happen, don't submit nothing and disallow Yes-Button.
                // show the steps again
                return;
            }
            // Hands the chosen id to the logic, then clears the callback and replays the last
            // status.
            apidChosenCallback(selectedApid);
            apidChosenCallback = null;
            // set GUI to standard installation procedure
            if (lastInstallStatus != null)
            {
                DisplayInstallStatus((InstallerStatus)lastInstallStatus);
            }
        }

        /// <summary>
        /// Called from the install worker. It arms a new gate, records that a prompt was requested
        /// and stores the answer callback before showing the prompt on the UI thread.
        /// </summary>
        private void StartRegisterOptionsProcedure(Action<RegisterOptions> registerOptionsChosenCallback)
        {
            // A fresh gate for every prompt, so a retried install can ask again.
            this.registerOptionsCompletionSource = new TaskCompletionSource<bool>();
            // The flag makes RegisterOptionsDone wait on the gate instead of returning
            // immediately.
            this.isRegisterOptionsPromptRequested = true;
            this.registerOptionsChosenCallback = registerOptionsChosenCallback;
            Application.Instance.Invoke(() =>
            {
                DisplayRegisterOptionsProcedure();
            });
        }

        private void ignoreOverwriteNo_Click(object sender, EventArgs e)
        {
            // Declining shows the credentials area again before false is sent to the logic. The
            // callback is then cleared.
            EndIgnoreOverwriteProcedure(false);
            ignoreOverwriteChosenCallback(false);
            ignoreOverwriteChosenCallback = null;
            // set GUI to standard installation procedure
            if (lastInstallStatus != null)
            {
                DisplayInstallStatus((InstallerStatus)lastInstallStatus);
            }
        }

        private void ignoreOverwriteYes_Click(object sender, EventArgs e)
        {
            // Accepting keeps the credentials hidden while the logic continues. The callback is
            // then cleared.
            EndIgnoreOverwriteProcedure(true);
            ignoreOverwriteChosenCallback(true);
            ignoreOverwriteChosenCallback = null;
            // set GUI to standard installation procedure
            if (lastInstallStatus != null)
            {
                DisplayInstallStatus((InstallerStatus)lastInstallStatus);
            }
        }

        /// <summary>
        /// Set by StartIgnoreOverwriteProcedure and consumed once by either overwrite button.
        /// </summary>
        private Action<bool> ignoreOverwriteChosenCallback = null;

        /// <summary>
        /// Stores the answer callback before showing the prompt, so both buttons find it.
        /// </summary>
        private void StartIgnoreOverwriteProcedure(LcInstallationData data, Action<bool> ignoreOverwriteChosenCallback)
        {
            this.ignoreOverwriteChosenCallback = ignoreOverwriteChosenCallback;
            Application.Instance.Invoke(() =>
            {
                DisplayIgnoreOverwriteProcedure(data);
            });
        }

        /// <summary>
        /// Hides the overwrite prompt. Only a No answer shows the credentials area again.
        /// </summary>
        private void EndIgnoreOverwriteProcedure(bool ignoreOverwrite)
        {
            ignoreOverwriteStackLayout.Visible = false;
            if (!ignoreOverwrite)
            {
                ToggleDisplayUsernameArea(true);
            }
        }

        /// <summary>
        /// Closes the prompt, restores the heading and opens the gate for a waiting reuse prompt.
        /// It then builds the options from the checkbox.
        /// </summary>
        private RegisterOptions EndRegisterOptionsProcedure()
        {
            registerOptionsStackLayout.Visible = false;
            ToggleDisplayUsernameArea(true);
            userareaTopLabel.Text = $"{(startAction == StartAction.Update ? T("UPDATE") : startAction == StartAction.Uninstall ? T("UNINSTALLATION") : T("INSTALLATION"))} {T("INPROGRESS")}...";
            // This releases any StartApidReregisterProcedure waiting in RegisterOptionsDone.
            registerOptionsCompletionSource.SetResult(true);
            // The checkbox value is a nullable bool, so an indeterminate state counts as no
            // multiclient.
            return new RegisterOptions
            {
                UseMulticlient = (this.registerOptionsMulticlientCheckBox.Checked == true)
            };
        }

        /// <summary>
        /// Sends the confirmed options to the logic, clears the callback and replays the last
        /// status.
        /// </summary>
        private void RegisterOptionsConfirm_Click(object sender, EventArgs e)
        {
            RegisterOptions registerOptions = EndRegisterOptionsProcedure();
            registerOptionsChosenCallback(registerOptions);
            registerOptionsChosenCallback = null;
            // set GUI to standard installation procedure
            if (lastInstallStatus != null)
            {
                DisplayInstallStatus((InstallerStatus)lastInstallStatus);
            }
        }

        /// <summary>
        /// Wait for register options to be confirmed.
        /// If register options are not requested, continue immediately.
        /// </summary>
        private async Task RegisterOptionsDone()
        {
            // With no register-options prompt requested, the reuse prompt shows at once.
            if (!this.isRegisterOptionsPromptRequested)
                return;

            // Completes when EndRegisterOptionsProcedure sets the result, or at once if it already
            // has.
            await this.registerOptionsCompletionSource.Task;
        }

        #endregion

        #region Actions

        /// <summary>
        /// Cycles to the next language on each click and relabels the fixed texts.
        /// </summary>
        private void Language_MouseUp(object sender, EventArgs e)
        {
            NextLanguage();
        }

        /// <summary>
        /// Without admin rights, the icon offers a restart as administrator, supported only on
        /// macOS and Windows. With admin rights, it opens a folder picker seeded with the current
        /// selection.
        /// </summary>
        private void Folder_MouseUp(object sender, EventArgs e)
        {
            if (!logic.IsAdministrator())
            {
                // Not running as admin; ask whether or not to restart as admin
                if (MessageBox.Show(T("STARTASADMINNEEDED"), T("NOADMIN"), MessageBoxButtons.OKCancel, MessageBoxType.Information, MessageBoxDefaultButton.Default) == DialogResult.Ok)
                {
                    // On any other platform the user is told the restart is unsupported, and
                    // nothing else happens.
                    if(!(logic.OnMacOs() || logic.OnWindows()))
                    {
                        MessageBox.Show(T("STARTASADMINNEEDEDUNSUPPORTED"), T("NOADMIN"), MessageBoxType.Information);
                        return;
                    }
                    logic.RestartAsAdmin();
                }
            }
            else
            {
                // Running already as admin; ask for folder.
                var folderDialog = new SelectFolderDialog
                {
                    Directory = logic.GetInstallationFolderSelection(),
                    Title = T("SELECTFOLDERTITLE")
                };

                // The picked folder is logged only when the dialog returns OK.
                var dialogResult = folderDialog.ShowDialog(this);
                Logger.D($"SelectFolderDialog: {dialogResult} - {(dialogResult == DialogResult.Ok ? folderDialog.Directory : "")}");
                if (dialogResult == DialogResult.Ok)
                {
                    logic.SetInstallationFolder(folderDialog.Directory);
                    // A newly chosen folder clears the warned flag, so Install_Click checks the
                    // folder again.
                    installerWarnedAboutCustomUserInstallation = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Stores the reported version for the post-install config write and shows it in the header
        /// on the UI thread.
        /// </summary>
        private void DisplayVersion(string version)
        {
            this.versionString = version;
            Application.Instance.Invoke(() =>
            {
                headerSubtextLabel.Text = $"{T("VERSION")} {version}";
            });
        }

        /// <summary>
        /// Opens the reuse prompt with Yes disabled until the user selects an id in the list.
        /// </summary>
        private void DisplayReregisterProcedure()
        {
            ToggleDisplayUsernameArea(false);

            apidReuseStackLayout.Visible = true;
            apidReuseYesButton.Enabled = false;
            apidReuseYesButton.TextColor = Colors.DarkGray;
            userareaTopLabel.Text = T("REUSEWORKPLACE");
        }

        /// <summary>
        /// Shows the register-options panel in place of the credentials.
        /// </summary>
        private void DisplayRegisterOptionsProcedure()
        {
            ToggleDisplayUsernameArea(false);
            registerOptionsStackLayout.Visible = true;
            userareaTopLabel.Text = T("SETCUSTOMWORKPLACESETTINGS");
        }

        private void DisplayIgnoreOverwriteProcedure(LcInstallationData data)
        {
            ToggleDisplayUsernameArea(false);
            ignoreOverwriteStackLayout.Visible = true;
            userareaTopLabel.Text = T("IGNOREOVERWRITE");
            // The message ends with the identifier of the existing installation reported by the
            // logic.
            ignoreOverwriteLabel.Text = T("ALREADYINSTALLEDIGNOREOVERWRITE") + "\n\n" + data.Kennung;
        }

        /// <summary>
        /// Enables or disables the input controls as one group. The progress text is cleared only
        /// when enabling, so a running status stays visible while disabled.
        /// </summary>
        private void ToggleEnableUsernameArea(bool enable)
        {
            usernameBox.Enabled = enable;
            passwordBox.Enabled = enable;
            clientCertButton.Enabled = enable;
            serverUrlBox.Enabled = enable;
            installButton.Enabled = enable;
            installButton.TextColor = enable ? Colors.White : Colors.DarkGray;
            progressLabel.Text = enable ? String.Empty : progressLabel.Text;
        }

        /// <summary>
        /// Shows or hides the credentials and always clears the progress text. Hiding also hides
        /// the server URL box and the certificate controls while keeping the selection flag.
        /// Showing brings them back if a URL was entered or a certificate selection was active.
        /// </summary>
        private void ToggleDisplayUsernameArea(bool display)
        {
            usernameBox.Visible = display;
            usernameBoxLabel.Visible = display;
            passwordBox.Visible = display;
            passwordBoxLabel.Visible = display;
            installButton.Visible = display;
            progressLabel.Text = String.Empty;
            if (!display)
            {
                // Hide server textbox.
                // Gets changed to visible if manually set.
                DisplayServerUrlTextbox(false);
            }
            // Passing true keeps clientCertPathSelectionActive, so the certificate area can return
            // when the credentials are shown again.
            if (!display)
            {
                // Hide cert selection.
                DisplayClientCertificateButton(false, true);
            }

            if (display && IsManualServerUrlSet())
            {
                DisplayServerUrlTextbox();
            }
            if (display && IsClientCertPathSet())
            {
                // This call without arguments sets the selection flag and refills the combo box.
                DisplayClientCertificateButton();
            }
        }

        /// <summary>
        /// Query if the user supplied a manual server URL.
        /// </summary>
        /// <returns>true if manual server URL supplied, false otherwise</returns>
        public bool IsManualServerUrlSet()
        {
            return this.serverUrlBox.Text != String.Empty;
        }

        public bool IsClientCertPathSet()
        {
            // Reports the flag that DisplayClientCertificateButton sets when it shows or hides the
            // certificate controls without keepSelectionFlag.
            return this.clientCertPathSelectionActive;
        }

        #region Language

        /// <summary>
        /// Every user-facing text goes through the logic's translation for the current language.
        /// </summary>
        private string T(string id)
        {
            return logic.Translate(id);
        }

        private string T(string id, string parameter)
        {
            // A null or empty parameter is formatted as an empty string into the translated
            // template.
            parameter = String.IsNullOrEmpty(parameter) ? String.Empty : parameter;
            return String.Format(T(id), parameter);
        }

        private void NextLanguage()
        {
            string[] languages = logic.GetLanguageList();
            // The index is incremented, then wrapped by the list length. For example, with three
            // languages it goes 1, 2, 0, 1, and so on.
            languageIndex = ++languageIndex % languages.Length;
            ChangeLanguage(languages[languageIndex]);
        }

        /// <summary>
        /// Sets the language in the logic when a code is given, then refreshes the fixed control
        /// texts. Texts set by the install flow, such as the progress and top labels, keep their
        /// current wording.
        /// </summary>
        private void ChangeLanguage(string langcode = null)
        {
            if (langcode != null)
            {
                logic.SetLanguage(langcode);
            }
            headingLabel.Text = T("WELCOMEHEADER");
            usernameBoxLabel.Text = T("IDENTIFIER");
            passwordBoxLabel.Text = T("PASSWORD");
            clientCertLabel.Text = T("CLIENTCERTIFICATE");
            clientCertButton.Text = T("CHOOSECLIENTCERTIFICATE");
            apidReuseYesButton.Text = T("BUTTONTEXTAPIDREUSEYES");
            apidReuseNoButton.Text = T("BUTTONTEXTAPIDREUSENO");
            ignoreOverwriteYesButton.Text = T("BUTTONTEXTIGNOREOVERWRITEYES");
            ignoreOverwriteNoButton.Text = T("BUTTONTEXTIGNOREOVERWRITENO");
            installButton.Text = T("INSTALLLC");
            pathOptionsEnableCheckBox.Text = T("LABELADMININSTALLATION");
        }

        /// <summary>
        /// Show file selection dialog where .PFX and .P12 files are shown.
        /// 
        /// Filter selected file for valid extensions of client certificate pfx or p12.
        /// 
        /// Ask for PFX password afterwards.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChooseClientCertificateButton_Click(object sender, EventArgs e)
        {
            // Only a single existing file can be picked, and the filter offers .pfx and .p12.
            OpenFileDialog FileDialog = new OpenFileDialog { MultiSelect = false, CheckFileExists = true };
            FileDialog.Filters.Add(new FileFilter("PKCS #12", ".pfx", ".p12"));

            // The predecrement allows at most nine dialog attempts. The loop repeats only while
            // the result is something other than OK, Abort or Cancel.
            short dialogLoop = 10;
            DialogResult? FileDialogResult = null;
            while (--dialogLoop > 0 && FileDialogResult != DialogResult.Ok && FileDialogResult != DialogResult.Abort && FileDialogResult != DialogResult.Cancel)
            {
                FileDialogResult = FileDialog.ShowDialog(this);
                Logger.D($"Dialog result was {FileDialogResult}", "GUI ChooseClientCertificate");
            }

            // Only an OK result leads to the password prompt. Any other ending leaves the
            // certificate unchanged.
            if (FileDialogResult == DialogResult.Ok)
            {
                // Client chose a file. Ask for password.
                string clientCertPath = FileDialog.FileName;
                Logger.D($"Clientcertpath '{clientCertPath}' was supplied by user");

                try
                {
                    bool? certSetOk;
                    DialogResult passwordDialogResult;
                    // Asks for the password and validates it until the logic accepts it or the
                    // user leaves the prompt. A cancelled prompt still runs one validation with
                    // the cleared, empty password. A null result from the logic ends the loop
                    // without the tick.
                    do
                    {
                        (passwordDialogResult, string certPassword) = ShowCertificatePasswordDialog();
                        // Validate the certificate path and password
                        certSetOk = logic.SetUserSuppliedClientcertPath(clientCertPath, certPassword);
                    } while (passwordDialogResult == DialogResult.Ok && certSetOk == false);
                    // Check if validation succeeded and modify the UI accordingly
                    if (certSetOk == true)
                    {
                        // The tick appears only when the logic explicitly accepted the file and
                        // password.
                        this.clientCertOkImageView.Visible = true;
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the prompt or validation are only logged, and the tick stays
                    // hidden.
                    Logger.W($"Unable to set supplied certificate. Error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Shows the installer version and API version. OK opens a modal viewer for the logs
        /// fetched from the logic.
        /// </summary>
        private void VersionLabel_DoubleClick(object sender, EventArgs e)
        {
            if (MessageBox.Show(
                $"{T("VERSIONWINDOWTEXT1")} \"{installerVersionString}\". {T("VERSIONWINDOWTEXT2")} {installerApiVersionNumber}. {T("VERSIONWINDOWTEXT3")}",
                T("VERSIONWINDOW"),
                MessageBoxButtons.OKCancel,
                MessageBoxType.Information,
                MessageBoxDefaultButton.Default
                ) == DialogResult.Ok)
            {
                LogViewerDialog logViewer = new LogViewerDialog(logic.GetLogs());
                logViewer.ShowModal();
            }
        }

        /// <summary>
        /// Builds a modal password prompt in code and returns how it ended along with the entered
        /// text.
        /// </summary>
        private (DialogResult, string) ShowCertificatePasswordDialog()
        {
            // Stays Cancel unless the OK button runs. Closing the window or pressing Escape
            // therefore counts as Cancel.
            DialogResult result = DialogResult.Cancel;

            // The title, prompt and labels are fixed strings here rather than being passed through
            // T.
            Dialog certPwdDialog = new Dialog { Padding = 10, Title = "Zertifikatsdatei-Passwort", BackgroundColor = Color.Parse("#002f6b"), Topmost = true };
            var certPwdLayout = new StackLayout { Orientation = Orientation.Vertical, Spacing = 10, HorizontalContentAlignment = HorizontalAlignment.Center };
            var certPwdPromptLabel = new Label { Text = "Für die Zertifikatsdatei wird ein Passwort benötigt", Height = 25, TextColor = Colors.White };
            certPwdLayout.Items.Add(certPwdPromptLabel);

            var certPasswordRowLayout = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 5, VerticalContentAlignment = VerticalAlignment.Center };
            var certPasswordLabel = new Label { Text = "Passwort", Height = 25, TextColor = Colors.White };
            var certPasswordBox = new PasswordBox { Height = 25, Width = 150 };
            certPasswordRowLayout.Items.Add(certPasswordLabel);
            certPasswordRowLayout.Items.Add(certPasswordBox);
            certPwdLayout.Items.Add(certPasswordRowLayout);

            var certPwdButtonsLayout = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 5 };
            // OK records the result before closing, so the caller sees Ok.
            var certPwdSubmitOkButton = new Button((sender, args) =>
            {
                result = DialogResult.Ok;
                certPwdDialog.Close();
            })
            { Text = "OK" };
            var certPwdSubmitCancelButton = new Button((sender, args) =>
            {
                // We clear the entered password, so a new prompt can ask again.
                certPasswordBox.Text = string.Empty;
                certPwdDialog.Close();
            })
            { Text = "Cancel" };
            certPwdButtonsLayout.Items.Add(certPwdSubmitOkButton);
            certPwdButtonsLayout.Items.Add(certPwdSubmitCancelButton);
            certPwdLayout.Items.Add(certPwdButtonsLayout);

            certPwdDialog.Content = certPwdLayout;
            // Escape triggers the Cancel button and Enter triggers OK.
            certPwdDialog.AbortButton = certPwdSubmitCancelButton;
            certPwdDialog.DefaultButton = certPwdSubmitOkButton;

            // Blocks until the prompt closes, so the returned text is final.
            certPwdDialog.ShowModal(this);

            // After Cancel the text is empty, because the cancel handler cleared the box.
            return (result, certPasswordBox.Text);
        }
        #endregion
    }
}
