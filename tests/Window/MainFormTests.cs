/*
 * Tests the main window and its Gui2LogicInterface without an installation. Window tests build a
 * FormUnderTest, read its private control fields through reflection, invoke its private handlers
 * on the one Eto thread that Ui provides, and answer Gtk dialogs through Ui.WithDialogs in the
 * order they open. German must be the current language for the tests that read German texts, so
 * every test that switches the language switches it back. The class shares an xUnit collection
 * with InstallationTests, so it never runs in parallel with those tests, which also use the main
 * folder in HOME.
 */
using System.Reflection;
using DaltaLor;
using DaltaLor.Desktop;
using DaltaLor.Logic;
using Eto.Forms;
using FendeLia.General.Logging;
using ZenmeRa.Utils;

namespace Tests.Window;

/// <summary>
/// The window without an installation: its view, language, folder choice, version window and
/// closing rules.
/// </summary>
[Collection(nameof(InstallationCollection))]
public class MainFormTests
{
    /// <summary>
    /// A static constructor runs once, before the first test of the class; without it the lines
    /// logged in the version label test would never reach Program.LastLogs.
    /// </summary>
    static MainFormTests()
    {
        // Program.Main feeds the last log lines the version window shows.
        Logger.AddLogAdapter(new CustomLogAdapter(Program.LastLogs.AddItemAndKeepMaxSize));
    }

    [Fact]
    public void LoadsEveryControlFromItsXamlWithTranslatedTexts()
    {
        // Building the form runs its load handlers and shows it. Dispose only hides it, so the
        // shared main loop keeps running for later tests.
        using var window = new FormUnderTest();

        // Every instance field of MainForm whose type derives from Control is counted. The lower
        // bound keeps the null check below meaningful: with few or no matched fields it would pass
        // trivially.
        var controls = typeof(MainForm).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)).ToList();
        Assert.True(controls.Count > 40);
        // The fields are read on the UI thread, and the names of any that are still null are
        // collected, so a failure names each unloaded control.
        Assert.Empty(Ui.Run(() => controls.Where(f => f.GetValue(window.Form) == null).Select(f => f.Name).ToList()));
        Assert.Equal("Willkommen zur Installation von Talrolia", window.Text("headingLabel"));
        Assert.Equal("Kennung", window.Text("usernameBoxLabel"));
        Assert.Equal("Passwort", window.Text("passwordBoxLabel"));
        Assert.Equal("Talrolia installieren", Ui.Run(() => window.Get<Button>("installButton").Text));
        Assert.Equal("Für alle Benutzer installieren", Ui.Run(() => window.Get<CheckBox>("pathOptionsEnableCheckBox").Text));
        // The label shows the string FormUnderTest passed to SetVersionString.
        Assert.Equal(Program.GetVersionConstant(), window.Text("versionIdLabel"));
    }

    [Fact]
    public void LogicTranslatesBothLanguagesAndEveryExitCode()
    {
        var logic = new Gui2LogicInterface();
        // Sets up the translations as the program has them.
        Ui.Run(() => { });
        // The finally block sets German again even when an assertion fails, so later tests that
        // read German texts are unaffected.
        try
        {
            Assert.Equal(new[] { "de", "en" }, logic.GetLanguageList());
            foreach (var (language, id) in new[] { ("en", "ID"), ("de", "Kennung") })
            {
                logic.SetLanguage(language);
                Assert.Equal(id, logic.Translate("IDENTIFIER"));
                // A message that still begins with EXITCODE_ is treated as untranslated; the
                // assertion text names the code and the language.
                foreach (InstallerExitcode code in Enum.GetValues<InstallerExitcode>())
                    Assert.False(logic.GetMsgForExitcode(code).StartsWith("EXITCODE_"), $"{code} ({language})");
            }
        }
        finally
        {
            logic.SetLanguage("de");
        }
    }

    [Fact]
    public void ChosenFolderRaisesPropertyChangedAndMovesThePreview()
    {
        var logic = new Gui2LogicInterface();
        var state = new State(logic);
        var changed = new List<string>();
        // Both handlers write into one list with a prefix for their source, so the check shows
        // which object raised which property.
        logic.PropertyChanged += (_, e) => changed.Add("logic." + e.PropertyName);
        state.PropertyChanged += (_, e) => changed.Add("state." + e.PropertyName);

        logic.SetInstallationFolder("/srv/talrolia");

        // Order() sorts the names, so the check covers which properties were raised, not which
        // event came first.
        Assert.Equal(new[] { "logic.InstallationFolder", "state.InstallationPathPreview" }, changed.Order());
        Assert.Equal("/srv/talrolia", state.InstallationPathPreview);
        Assert.True(logic.IsCustomInstallationFolder());
        // Turning off the multi-user option makes the preview fall back to GetMainFolder, and the
        // folder no longer counts as custom.
        state.MultiUserInstallation = false;
        Assert.Equal(logic.GetMainFolder(), state.InstallationPathPreview);
        Assert.False(logic.IsCustomInstallationFolder());
    }

    [Fact]
    public void LanguageIconCyclesTheLanguagesAndRetranslatesTheLabels()
    {
        using var window = new FormUnderTest();

        // The handler is invoked by reflection with a null sender. A single call switches from
        // German to English.
        Ui.Run(() => window.Call("Language_MouseUp"));
        Assert.Equal("Welcome to the Talrolia setup", window.Text("headingLabel"));
        Assert.Equal("ID", window.Text("usernameBoxLabel"));
        Assert.Equal("Install Talrolia", Ui.Run(() => window.Get<Button>("installButton").Text));

        // A second call returns to German, so the two languages cycle. This also restores the
        // language the other tests expect.
        Ui.Run(() => window.Call("Language_MouseUp"));
        Assert.Equal("Willkommen zur Installation von Talrolia", window.Text("headingLabel"));
        Assert.Equal("Passwort", window.Text("passwordBoxLabel"));
        Assert.Equal("de", window.Logic.GetLanguageList()[0]);
    }

    [Fact]
    public void AdministratorChoosesTheFolderForAllUsers()
    {
        using var window = new FormUnderTest();
        // The folder is created so the chooser can be pointed at it. The delete in finally is not
        // recursive, so it only succeeds if the folder is still empty.
        string folder = Directory.CreateTempSubdirectory("installer-folder-").FullName;
        // Restoring the current directory in finally stops any change made while the dialog was
        // open from carrying into later tests.
        string currentDirectory = Environment.CurrentDirectory;
        try
        {
            Assert.True(window.Logic.IsAdministrator());
            // Checking the all-users box puts the default program folder in the header and shows
            // the icon that opens the chooser.
            Ui.Run(() => window.Get<CheckBox>("pathOptionsEnableCheckBox").Checked = true);
            Assert.Equal(window.Logic.GetDefaultProgramFolder(), window.Text("installationPathHeaderlineLabel"));
            Assert.True(window.Visible("folderImageView"));

            Ui.WithDialogs(() => window.Call("Folder_MouseUp"), dialog =>
            {
                var chooser = (Gtk.FileChooserDialog)dialog;
                chooser.SetCurrentFolder(folder);
                // The chooser moves to the folder in the main loop.
                var moving = System.Diagnostics.Stopwatch.StartNew();
                // Each pass processes pending Gtk events without blocking, then sleeps 5 ms. After
                // 10000 ms the loop gives up and accepts anyway, and the assertions below then
                // fail.
                while (chooser.CurrentFolder != folder && moving.ElapsedMilliseconds < 10000)
                {
                    Gtk.Application.RunIteration(false);
                    Thread.Sleep(5);
                }
                dialog.Respond(Gtk.ResponseType.Accept);
            });

            Assert.Equal(folder, window.Text("installationPathHeaderlineLabel"));
            Assert.True(window.Logic.IsCustomInstallationFolder());
        }
        finally
        {
            Environment.CurrentDirectory = currentDirectory;
            Directory.Delete(folder);
        }
    }

    [Fact]
    public void VersionLabelShowsTheVersionsThenTheLastLogLines()
    {
        using var window = new FormUnderTest();
        Logger.I("window test log line 1");
        Logger.I("window test log line 2");
        string message = null, logText = null;

        // Two dialogs open in turn: first the version message, then the log viewer. The second
        // answer ignores the Gtk dialog and reads the Eto LogViewerDialog's TextArea instead.
        Ui.WithDialogs(() => window.Call("VersionLabel_DoubleClick"), dialog =>
        {
            message = ((Gtk.MessageDialog)dialog).Text;
            dialog.Respond(Gtk.ResponseType.Ok);
        }, _ =>
        {
            var logViewer = Application.Instance.Windows.OfType<LogViewerDialog>().Single();
            logText = logViewer.Children.OfType<TextArea>().Single().Text;
            logViewer.Close();
        });

        Assert.Contains($"\"{Program.GetVersionConstant()}\"", message);
        // The translated label followed by " 4." ties the text to the API version 4 that
        // FormUnderTest sets.
        Assert.Contains(window.T("VERSIONWINDOWTEXT2") + " 4.", message);
        var lines = logText.Split('\n');
        // Splitting on newlines checks that each Logger call becomes its own line: the first line
        // must not also hold the second.
        Assert.Contains(lines, line => line.Contains("window test log line 1") && !line.Contains("line 2"));
        Assert.Contains(lines, line => line.Contains("window test log line 2"));
    }

    [Fact]
    public void ClosingDuringAnInstallAsksAndNoKeepsTheWindow()
    {
        using var window = new FormUnderTest();
        bool refused = false;
        string question = null;

        // The form starts with the default Install action. Answering No must set Cancel, which
        // keeps the window open.
        Ui.WithDialogs(() => refused = window.Closing(), dialog =>
        {
            question = ((Gtk.MessageDialog)dialog).Text;
            dialog.Respond(Gtk.ResponseType.No);
        });
        Assert.True(refused);
        Assert.Equal(window.T("CANCELINSTALLATIONQUESTION"), question);

        // Answering Yes leaves Cancel false. The form still stays alive, because its Closed
        // handler was unhooked and Dispose only hides it.
        Ui.WithDialogs(() => refused = window.Closing(), dialog => dialog.Respond(Gtk.ResponseType.Yes));
        Assert.False(refused);
    }

    [Fact]
    public void ClosingDuringAnUpdateIsRefusedWithoutAskingUntilTheUpdateFailed()
    {
        // Without updateversion the update fails at once (InvalidArguments); its result reaches the
        // window through the UI thread, so the first question is still asked during the update.
        FormUnderTest window = null;
        try
        {
            // Construction and the first Closing share one Ui.Run with no WithDialogs around them,
            // so the refusal comes without a dialog being answered.
            Assert.True(Ui.Run(() => (window = new FormUnderTest(StartAction.Update, "update")).Closing()));

            // Polls every 100 ms for at most 600 tries (about 60 s) until the top label shows the
            // translated ERROR.
            window.WaitFor(() => window.Get<Label>("userareaTopLabel").Text == window.T("ERROR"), "the failed update");
            Assert.Equal(window.Logic.GetMsgForExitcode(InstallerExitcode.InvalidArguments), window.Text("progressLabel"));
            // Once the update has failed, closing is no longer refused.
            Assert.False(Ui.Run(window.Closing));
        }
        finally
        {
            window?.Dispose();
            // Any main folder left in HOME by the update is removed recursively, so the other
            // tests in the collection start without one.
            if (Directory.Exists(Paths.Instance.MainFolder(false)))
                Directory.Delete(Paths.Instance.MainFolder(false), true);
        }
    }
}
