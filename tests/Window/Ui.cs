using System.ComponentModel;
using System.Reflection;
using DaltaLor;
using DaltaLor.Desktop;
using DaltaLor.Logic;
using Eto.Forms;
using FendeLia.General.Localization;

namespace Tests.Window;

/// <summary>
/// Eto's one Application of the test run, created on its own thread that runs the Gtk main loop; all
/// control access goes through Run. The translations are read from the program's assembly, as
/// they are when the program runs (Translation looks in the entry assembly).
/// </summary>
public static class Ui
{
    private static readonly Lazy<Application> app = new Lazy<Application>(Start);

    private static Application Start()
    {
        Assembly.SetEntryAssembly(typeof(Program).Assembly);
        Translation.SetFilePrefix("installer");
        // Gtk's settings (the file chooser's) stay in memory: no dconf, no files in HOME.
        Environment.SetEnvironmentVariable("GSETTINGS_BACKEND", "memory");
        var ready = new TaskCompletionSource<Application>();
        var thread = new Thread(() =>
        {
            try
            {
                var application = new Application(Eto.Platform.Detect);
                // Closing the last shown window would end the main loop (and MainForm_Closed the
                // process): the tests' windows are only ever hidden, and a Close() stays refused.
                application.Terminating += (_, e) => e.Cancel = true;
                application.Initialized += (_, _) => ready.SetResult(application);
                application.Run();
            }
            catch (Exception e)
            {
                ready.TrySetException(e);
            }
        }) { IsBackground = true, Name = "Eto" };
        thread.Start();
        return ready.Task.GetAwaiter().GetResult();
    }

    public static T Run<T>(Func<T> func) => app.Value.Invoke(func);

    public static void Run(Action action) => app.Value.Invoke(action);

    /// <summary>
    /// Runs action on the UI thread, where it opens modal dialogs (each runs a nested loop); hands
    /// each Gtk dialog that opens to the next answer, then waits until action has returned.
    /// </summary>
    public static void WithDialogs(Action action, params Action<Gtk.Dialog>[] answers)
    {
        var shown = Run(() => Gtk.Window.ListToplevels().Where(w => w.Visible).ToList());
        var done = new TaskCompletionSource();
        app.Value.AsyncInvoke(() =>
        {
            try { action(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        });
        foreach (var answer in answers)
        {
            Gtk.Dialog dialog = null;
            for (int i = 0; i < 100 && dialog == null && !done.Task.IsCompleted; i++)
            {
                Thread.Sleep(100);
                dialog = Run(() => Gtk.Window.ListToplevels().OfType<Gtk.Dialog>().FirstOrDefault(w => w.Visible && !shown.Contains(w)));
            }
            Assert.True(dialog != null, "no dialog opened");
            Run(() => answer(dialog));
        }
        Assert.True(done.Task.Wait(10_000), "the dialogs did not end");
    }
}

/// <summary>
/// A MainForm built as Program builds it, over a Gui2LogicInterface, shown the way ShowModal shows it
/// but without its modal loop; driven through its controls and its handlers. Dispose hides it; it is
/// never closed.
/// </summary>
public sealed class FormUnderTest : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    public readonly Gui2LogicInterface Logic = new Gui2LogicInterface();
    public readonly MainForm Form;

    public FormUnderTest(StartAction startAction = StartAction.Install, params string[] args)
    {
        Form = Ui.Run(() =>
        {
            var form = new MainForm(Logic, startAction, new Startoptions(args));
            form.SetVersionString(Program.GetVersionConstant());
            form.SetInstallerApiVersion(4);
            // MainForm_Closed ends the process; no test may reach it.
            form.Closed -= (EventHandler<EventArgs>)Delegate.CreateDelegate(typeof(EventHandler<EventArgs>), form, typeof(MainForm).GetMethod("MainForm_Closed", Private)!);
            foreach (string load in new[] { "OnPreLoad", "OnLoad", "OnLoadComplete" })
                typeof(Control).GetMethod(load, Private)!.Invoke(form, new object[] { EventArgs.Empty });
            ((Gtk.Window)form.ControlObject).ShowAll();
            return form;
        });
    }

    /// <summary>A control field of the form; call on the UI thread.</summary>
    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Private)!.GetValue(Form)!;

    public string Text(string label) => Ui.Run(() => Get<Label>(label).Text);

    public bool Visible(string control) => Ui.Run(() => Get<Control>(control).Visible);

    public string T(string id) => Logic.Translate(id);

    public void Click(string button) => Ui.Run(() => Get<Button>(button).PerformClick());

    /// <summary>Calls an event handler the way its control does (MouseUp, double click, Closing).</summary>
    public void Call(string handler, EventArgs e = null) => typeof(MainForm).GetMethod(handler, Private)!.Invoke(Form, new object[] { null, e ?? EventArgs.Empty });

    /// <summary>Asks MainForm_Closing, as a close of the window does; true when it refuses.</summary>
    public bool Closing()
    {
        var e = new CancelEventArgs();
        Call("MainForm_Closing", e);
        return e.Cancel;
    }

    public void Enter(string id, string password) => Ui.Run(() =>
    {
        Get<TextBox>("usernameBox").Text = id;
        Get<PasswordBox>("passwordBox").Text = password;
    });

    /// <summary>Enters the ID and password and clicks Install twice: as administrator the first
    /// click only warns that the user's own folder is used.</summary>
    public void Install(string id, string password)
    {
        Enter(id, password);
        Click("installButton");
        Click("installButton");
    }

    public void WaitFor(Func<bool> condition, string what)
    {
        for (int i = 0; i < 600 && !Ui.Run(condition); i++)
            Thread.Sleep(100);
        Assert.True(Ui.Run(condition), "timed out waiting for " + what + "; status: " + Text("progressLabel"));
    }

    public void Dispose() => Ui.Run(() => ((Gtk.Window)Form.ControlObject).Hide());
}
