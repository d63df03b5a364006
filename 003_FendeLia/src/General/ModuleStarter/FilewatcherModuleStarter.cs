using System.Collections.Concurrent;
using System.Diagnostics;
using FendeLia.General.Collections;
using FendeLia.General.Helper;
using FendeLia.General.Logging;
using FendeLia.General.Threading;

namespace FendeLia.General.ModuleStarter;

/// <summary>
/// Starts the module once per new or changed file in a watched folder: events for the same file are
/// debounced, the file lock is awaited, and no second run starts while one for that file is in
/// progress.
/// </summary>
public class FilewatcherModuleStarter : IFilewatcherModuleStarter
{
    private static readonly Random random = new();
    private readonly string directoryToWatch;
    private readonly string argFormat;
    private readonly Action<string> doneCallback;
    /// <summary>
    /// Per file path: the event signalled by a newer change to drop an older waiting call, and the
    /// source whose cancel marks a superseded call.
    /// </summary>
    private readonly Dictionary<string, Tuple<AsyncAutoResetEvent, CancellationTokenSource>> filesToBeLaunched = new();
    /// <summary>
    /// Files that passed the debounce and are waiting for the unlock or being started; changes to
    /// them are ignored until the launch finishes.
    /// </summary>
    private readonly List<string> filesBeingLaunched = new();
    private readonly string[] filePatterns;
    private readonly string exePath;
    private readonly string? launcherPath;
    private readonly string startParam;
    private readonly TimeSpan waitTimeBeforeLaunch;
    private readonly TimeSpan maximumTimeFileBusyCheck;
    private readonly TimeSpan waitTimeBetweenBusyChecks = TimeSpan.FromMilliseconds(25);
    private readonly object watcherLock = new();
    /// <summary>
    /// Files whose module process is running; the exit callback removes the entry. Only the key is
    /// used, the value is always empty.
    /// </summary>
    private readonly ConcurrentExpiringDictionary<string, string> currentlyRunningModules = new();
    private FileSystemWatcher? watcher;

    /// <summary>
    /// Module starter that gets started when a file appears in a specific directory. 
    /// Waits a maximum time until an appearing file is no longer locked (if no other version got written)
    /// </summary>
    /// <param name="directoryToWatch">Directory to watch for changes in files</param>
    /// <param name="argFormat">
    /// Argument display format (in case you need other argument but the file).
    /// Use {0} to put the file path and {1} for param `startParam`.
    /// Examples: "{0}" (just file as arg) "--instancepath \"{0} \" {1}" (multiple args, arg also for param `startParam`)
    /// </param>
    /// <param name="exePath">Path to the *.exe module that should be opened when a file appears in `directoryToWatch`</param>
    /// <param name="startParam">Optional argument that should be added</param>
    /// <param name="launcherPath">Path to launcher (optional)</param>
    /// <param name="filePatterns">Only look for filenames matching at least one these patterns (`null` looks for all). 
    /// Supports * as wildcard and ? for a single char. Strings are not case sensitive.</param>
    /// <param name="doneCallback">Callback that gets invoked when module got closed (or hanging times out). Includes the argument 
    /// the file path (why did it start).</param>
    /// <param name="waitTimeBeforeLaunchMs">Waits this time before launch the module (gets cleared when additional) file version appears</param>
    /// <param name="waitTimeBetweenBusyChecks">Wait time between file busy checks (how often to check whether the file can be opened / lock is released)</param>
    /// <exception cref="FileNotFoundException"></exception>
    /// <exception cref="ArgumentNullException"></exception>
    public FilewatcherModuleStarter(string directoryToWatch, string argFormat, string exePath,
        string startParam, string? launcherPath = null, string[] filePatterns = null, Action<string> doneCallback = null,
        int waitTimeBeforeLaunchMs = 500, int waitTimeBetweenBusyChecks = 25)
    {
        if (!File.Exists(exePath))
        {
            throw new FileNotFoundException("Module cannot be found: " + exePath);
        }

        // Without patterns every file name matches.
        filePatterns ??= new string[] { "*.*" };

        this.directoryToWatch = directoryToWatch;
        this.argFormat = argFormat;
        this.exePath = exePath;
        this.startParam = startParam;
        this.launcherPath = launcherPath;
        this.filePatterns = filePatterns;
        this.doneCallback = doneCallback;

        this.waitTimeBeforeLaunch = TimeSpan.FromMilliseconds(waitTimeBeforeLaunchMs);
        // The parameter named waitTimeBetweenBusyChecks is read as seconds and sets the maximum
        // lock-wait time, default 25 s; the field of the same name stays at 25 ms.
        this.maximumTimeFileBusyCheck = TimeSpan.FromSeconds(waitTimeBetweenBusyChecks);
    }

    private void StartModule(string watchedFile)
    {
        // Added before the start so change events written during the start are already ignored.
        currentlyRunningModules.TryAdd(watchedFile, String.Empty);

        Logger.I($"File found {watchedFile} - launching module {exePath} with disabled window",
                        "FilewatcherModuleStarter");
        var pid = OnetimeModuleStarter.Start(exePath,
                                             String.Format(argFormat, watchedFile, startParam),
                                             launcherPath,
                                             exitCode =>
                                             {
                                                 currentlyRunningModules.TryRemove(watchedFile, out _);

                                                 // notify file module was closed to run callback
                                                 doneCallback?.Invoke(watchedFile);
                                             },
                                             disableShellWindow: true);

        if (pid != null)
        {
            Logger.D($"Launched module with file {watchedFile}, got PID {pid}",
                            "FilewatcherModuleStarter");
        }
        else
        {
            Logger.E($"Could not launch module {exePath} with file {watchedFile}",
                            "FilewatcherModuleStarter");
            // A failed start frees the file at once so a later change can try again; doneCallback
            // is not called in this case.
            currentlyRunningModules.TryRemove(watchedFile, out _);
        }
    }

    public void StartWatcher()
    {
        // Without LastWrite in the filters, content rewrites that keep the size may raise no
        // event; a size change or a newly created file does.
        var notifyFilters = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime;

        lock (watcherLock)
        {
            if (watcher != null)
            {
                Logger.W("Cannot start watcher because it's already running!", "FilewatcherModuleStarter");
                return;
            }

            try
            {
                // Does nothing when the directory already exists; failure is logged and rethrown
                // to the caller.
                Directory.CreateDirectory(directoryToWatch);
            }
            catch
            {
                Logger.E($"Cannot create directory {directoryToWatch} (check access rights).",
                                "FilewatcherModuleStarter");
                throw;
            }

            watcher = new FileSystemWatcher
            {
                Path = directoryToWatch,
                NotifyFilter = notifyFilters,
                // input file types filtered afterwards
                Filter = "*.*",
                EnableRaisingEvents = true,
                IncludeSubdirectories = false
            };
            watcher.Changed += Watcher_Changed;
            watcher.Created += Watcher_Changed;
            // rename event not fired on MacOs for files inside folder
            if (!OsHelper.OnMacOs())
            {
                watcher.Renamed += Watcher_Changed;
            }


            Logger.I(
                $"Started watcher on {directoryToWatch} for '{String.Join(", ", filePatterns)}' files, wait time {waitTimeBeforeLaunch}ms/{waitTimeBetweenBusyChecks}s",
                "FilewatcherModuleStarter");
        }
    }

    // Called when desired file changes
    private void Watcher_Changed(object sender, FileSystemEventArgs e)
    {
        try
        {
            if (!MatchesFilePatterns(e.Name))
            {
                Logger.V(
                    $"File changed ({e.Name}) but does not match file patterns '{String.Join(", ", filePatterns)}'");
                return;
            }

            Logger.V($"File change {DateTime.Now:O} ({e.ChangeType}, {e.Name})");
            StartModuleIfNoSameWithinTime(e);
        }
        catch (Exception exception)
        {
            Logger.W("Could not launch/determine whether to launch (message: " + exception.Message + ")",
                            "FilewatcherModuleStarter.Watcher_Changed");
            Logger.D(exception.StackTrace ?? "");
            Logger.D("Filename was " + e.Name + ", patterns: " + String.Join(", ", filePatterns),
                            "FilewatcherModuleStarter.Watcher_Changed");
        }
    }

    /// <summary>
    /// async void: the caller does not wait, and exceptions after the first await are not caught by
    /// Watcher_Changed's catch.
    /// </summary>
    private async void StartModuleIfNoSameWithinTime(FileSystemEventArgs e)
    {
        // Random 8 character tag to tell the log lines of overlapping calls apart; the shared
        // Random is not thread safe, which can only affect this tag.
        var callIdentifierHash = new string(Enumerable.Repeat(
                                                "abcdefghijklmnopqrstuvwxyz0123456789",
                                                8).Select(s => s[random.Next(s.Length)]).ToArray());

        if (!File.Exists(e.FullPath))
        {
            Logger.D("Ignoring (old) file change because file " + e.Name + " does not exist anymore.",
                            "FilewatcherModuleStarter-" + callIdentifierHash);
            return;
        }

        string file = e.FullPath;

        // check if module is currently running because config is used at startup - can't be changed
        if (currentlyRunningModules.TryGetValue(file, out _))
        {
            Logger.D("Ignoring incoming file change because module is still in progress",
                            "FilewatcherModuleStarter-" + callIdentifierHash);
            return;
        }

        // first check whether launch task for 
        lock (filesBeingLaunched)
        {
            if (filesBeingLaunched.Contains(file))
            {
                Logger.V("Ignoring incoming file change because launch is still in progress",
                                "FilewatcherModuleStarter-" + callIdentifierHash);
                return;
            }
        }

        AsyncAutoResetEvent resetEventSlim;
        CancellationToken cancellationToken;

        // if a launch process for this file is already in progress, the other one will be pushed back again (for waitTimeBeforeLaunch time)
        lock (filesToBeLaunched)
        {
            if (filesToBeLaunched.ContainsKey(file))
            {
                // File is already being launched, stop launch process to wait for its completion
                filesToBeLaunched[file].Item2.Cancel();

                // always create new CancellationTokenSource, because old one is already cancelled (can't be reused)
                filesToBeLaunched[file] =
                        new Tuple<AsyncAutoResetEvent, CancellationTokenSource>(filesToBeLaunched[file].Item1,
                            new CancellationTokenSource());
            }
            else
            {
                // no launch task for this file running yet
                filesToBeLaunched[file] =
                        new Tuple<AsyncAutoResetEvent, CancellationTokenSource>(new AsyncAutoResetEvent(),
                            new CancellationTokenSource());
            }

            // gets called when other file version appears within waitTimeBeforeLaunch time
            resetEventSlim = filesToBeLaunched[file].Item1;
            // gets called if parallel launch is already in progress
            cancellationToken = filesToBeLaunched[file].Item2.Token;
        }

        Logger.D($"File {e.ChangeType}. Waiting {waitTimeBeforeLaunch.TotalMilliseconds}ms BEFORE launch.",
                        "FilewatcherModuleStarter-" + callIdentifierHash);
        // Registered before the delay, so a Set from a newer call for the same file ends this wait
        // early.
        var waitTask = resetEventSlim.WaitAsync();
        Logger.V("resetEventSlim wait async returned",
                        "FilewatcherModuleStarter-" + callIdentifierHash);

        // wait until file changes again OR waitTimeBeforeLaunch expires
        var aborted = await Task.WhenAny(waitTask, Task.Delay(waitTimeBeforeLaunch)) == waitTask;

        Logger.V("Task.WhenAny returned, we know if other file is coming in now",
                        "FilewatcherModuleStarter-" + callIdentifierHash);

        // Checked before aborted: a superseded call returns even when its wait timed out.
        if (cancellationToken.IsCancellationRequested)
        {
            Logger.D(
                            "Didn't launch original file because parallel launch is already in progress",
                            "FilewatcherModuleStarter-" + callIdentifierHash);
            return;
        }

        if (aborted)
        {
            Logger.D(
                            $"Didn't launch original file because new file version appeared within {waitTimeBeforeLaunch.TotalMilliseconds}ms (logic: wait BEFORE launch). ",
                            "FilewatcherModuleStarter-" + callIdentifierHash);
            return;
        }

        lock (filesBeingLaunched)
        {
            filesBeingLaunched.Add(file);
        }

        // Releases an older call still waiting on the same event, which then sees its cancelled
        // token and returns. With none waiting, the auto-reset event stays set, so the next wait
        // on it returns at once.
        resetEventSlim.Set();
        Logger.D($"{waitTimeBeforeLaunch.TotalMilliseconds}ms expired",
                        "FilewatcherModuleStarter-" + callIdentifierHash);

        try
        {
            // check whether file exists and we can open it
            var waitForFileUnlockRes = await FileHelper.WaitForFileLockReleased(file, this.maximumTimeFileBusyCheck,
                this.waitTimeBetweenBusyChecks);
            // null means the file no longer exists; false means the lock was still held after the
            // maximum wait, and the start is tried anyway.
            if (waitForFileUnlockRes != null)
            {
                if (waitForFileUnlockRes == false)
                {
                    Logger.W(
                        $"File launch will probably not be successful, could not achieve lock after {this.maximumTimeFileBusyCheck}ms. Trying anyways.",
                        "FilewatcherModuleStarter-" + callIdentifierHash);
                }

                Logger.D($"File created ({e.ChangeType}), starting module: '{file}'",
                                "FilewatcherModuleStarter-" + callIdentifierHash);

                // still exists, launch watched file now
                await Task.Run(() => StartModule(file));
            }
            else
            {
                Logger.W("Will not launch file " + e.Name + " because it doesn't exist anymore.",
                                "FilewatcherModuleStarter-" + callIdentifierHash);
            }
        }
        catch (Exception exception)
        {
            // Caught here, since Watcher_Changed's catch does not reach past the first await. A
            // start that threw, e.g. on a bad argFormat, frees the file as a failed start does.
            Logger.W("Could not launch file " + e.Name + " (message: " + exception.Message + ")",
                            "FilewatcherModuleStarter-" + callIdentifierHash);
            currentlyRunningModules.TryRemove(file, out _);
        }
        finally
        {
            // Same lock order as the other places that hold both, filesBeingLaunched outside and
            // filesToBeLaunched inside, so the two locks cannot deadlock.
            lock (filesBeingLaunched)
            {
                lock (filesToBeLaunched)
                {
                    filesToBeLaunched.Remove(file);
                }

                filesBeingLaunched.Remove(file);
            }
        }
    }

    public void StopWatcher()
    {
        lock (watcherLock)
        {
            if (watcher == null)
            {
                Logger.W("Cannot stop watcher because it's not running!", "FilewatcherModuleStarter");
                return;
            }

            watcher?.Dispose();
            watcher = null;
        }
    }

    // https://stackoverflow.com/questions/14451243/string-comparison-with-wildcards
    private bool MatchesFilePatterns(string filename)
    {
        // Both sides lowercased, so matching ignores case; a null name never matches any pattern.
        return filePatterns.Any(filePattern => Match(filename?.ToLower(), filePattern?.ToLower()));
    }

    // s1 "string" 
    // s2 "*tring" or "stri*" or "stri?g"
    private static bool Match(string s1, string s2)
    {
        if (s2 == "*" || s1 == s2)
        {
            return true;
        }

        if (s1 == "" || s2 == "")
        {
            return false;
        }

        if (s1[0] == s2[0] || s2[0] == '?')
        {
            return Match(s1.Substring(1), s2.Substring(1));
        }

        if (s2[0] == '*')
        {
            // Either '*' consumes one more character, or it matches nothing from here on; this
            // branching can grow fast with many '*' in a pattern.
            return Match(s1.Substring(1), s2) || Match(s1, s2.Substring(1));
        }

        return false;
    }
}
