/*
 * Starts real processes through the one-time, interval and continuous module starters and checks,
 * by polling and by callbacks, that each starter reports exit codes, start failures, restarts and
 * stops. Each test builds its own starter in a using declaration or block, so the starter is
 * disposed at the end. The callbacks run on the starters' own threads, so they write into the
 * test's locals through Interlocked, Volatile or a lock. WaitFor is the shared polling helper, and
 * a TaskCompletionSource carries one value from a callback back to a test that awaits it with a
 * timeout.
 */
using System.Diagnostics;
using FendeLia.General.ModuleStarter;

namespace Tests.FendeLiaTests;

public class ModuleStarterTests
{
    /// <summary>
    /// Scripts passed with -c let a test choose how long a module runs and which code it exits
    /// with, for example sleep 0.2 and then exit 3.
    /// </summary>
    private const string Shell = "/bin/sh";

    /// <summary>
    /// Polls the condition every 50 ms and returns true once it holds, or false once more than
    /// timeoutMs has passed; with 5000 ms that is roughly 100 checks.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
            {
                return false;
            }
            Thread.Sleep(50);
        }
        return true;
    }

    [Fact]
    public async Task OnetimeStarterHandsTheExitCodeToExitAction()
    {
        // TrySetResult rather than SetResult, so a second call of the exit action cannot throw on
        // the starter's thread.
        var exitcode = new TaskCompletionSource<int?>();

        int? pid = OnetimeModuleStarter.Start(Shell, "-c \"sleep 0.2; exit 3\"", exitAction: code => exitcode.TrySetResult(code));

        Assert.NotNull(pid);
        // WaitAsync caps the wait at 10 s, so an exit action that is never called fails the test
        // instead of hanging it.
        Assert.Equal(3, await exitcode.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void OnetimeStarterReturnsNullWhenTheProgramCannotStart()
    {
        bool exited = false;

        int? pid = OnetimeModuleStarter.Start("/nonexistent/program", "", exitAction: _ => exited = true);

        Assert.Null(pid);
        // A program that never starts must not report an exit either.
        Assert.False(exited);
    }

    [Fact]
    public void IntervalStarterStartsAndStopsTheModule()
    {
        int startedPid = 0;
        // The third argument, 1, is the tick interval, in seconds as the comment in
        // IntervalStarterStartsNothingAfterStopModule reads it.
        using var starter = new IntervalModuleStarter("/bin/sleep", "30", 1,
            startSuccessCallback: id => startedPid = id);

        starter.StartModule();
        Assert.True(WaitFor(starter.IsUp, 5000));
        Assert.NotEqual(0, startedPid);

        starter.StopModule();
        // IsUp must be false as soon as StopModule returns, while the process itself may take a
        // moment to end; that is why the next check polls.
        Assert.False(starter.IsUp());
        // GetProcessById throws ArgumentException once no process with that id is running, which
        // also counts as exited.
        Assert.True(WaitFor(() => { try { return Process.GetProcessById(startedPid).HasExited; } catch (ArgumentException) { return true; } }, 5000));
    }

    [Fact]
    public void IntervalStarterStartsAModuleAgainAfterItExited()
    {
        int starts = 0;
        var exits = new List<int>();
        using var starter = new IntervalModuleStarter(Shell, "-c \"sleep 0.1; exit 4\"", 1,
            startingCallback: () => Interlocked.Increment(ref starts),
            exitCallback: (code, _) => { lock (exits) exits.Add(code); });

        starter.StartModule();

        // Each run lasts about 0.1 s, so with a 1 s interval a second start shows that the starter
        // started the exited module again.
        Assert.True(WaitFor(() => Volatile.Read(ref starts) >= 2, 5000));
        starter.StopModule();
        lock (exits)
        {
            Assert.Contains(4, exits);
        }
    }

    [Fact]
    public void ContinuousStarterStartsAndStopsTheModule()
    {
        int reconnects = 0;
        using var starter = new ContinuousModuleStarter("/bin/sleep", "30",
            autoReconnectSuccessCallback: () => Interlocked.Increment(ref reconnects));

        starter.StartModule();
        Assert.True(WaitFor(starter.IsUp, 5000));
        // Exactly one call: the first start also goes through the reconnect success callback.
        Assert.Equal(1, reconnects);

        starter.StopModule();
        Assert.False(starter.IsUp());
    }

    [Fact]
    public async Task ContinuousStarterKeepsAModuleDownWhenTheAbortConditionSaysSo()
    {
        int starts = 0;
        var abortAsked = new TaskCompletionSource<int?>();
        using var starter = new ContinuousModuleStarter(Shell, "-c \"exit 5\"",
            autoReconnectCallback: () => Interlocked.Increment(ref starts),
            restartAbortCondition: code => { abortAsked.TrySetResult(code); return code == 5; });

        starter.StartModule();

        // The check runs every 5 seconds; the first check after the exit asks the condition.
        Assert.Equal(5, await abortAsked.Task.WaitAsync(TimeSpan.FromSeconds(12)));
        // The short delay gives an unwanted restart time to show up in starts.
        await Task.Delay(200);
        // Still only the first start, because the condition returned true for exit code 5 and no
        // restart followed.
        Assert.Equal(1, Volatile.Read(ref starts));
        Assert.False(starter.IsUp());
    }

    [Fact]
    public void IntervalStarterStartsNothingAfterStopModule()
    {
        int starts = 0;
        var stopped = new ManualResetEventSlim();
        // Declared before the assignment so the callback lambda can capture the variable and call
        // StopModule on the very starter it belongs to.
        IntervalModuleStarter starter = null;
        starter = new IntervalModuleStarter("/bin/sleep", "30", 1, startSuccessCallback: _ =>
        {
            if (Interlocked.Increment(ref starts) == 1)
            {
                // The callback runs inside the starter's lock, so the tick due after 1 s waits there while the module stops.
                Thread.Sleep(1500);
                starter.StopModule();
                stopped.Set();
            }
        });
        using (starter)
        {
            starter.StartModule();
            Assert.True(stopped.Wait(10000));
            Thread.Sleep(1000);
            // Still one start a second after the stop, so the tick that waited on the lock did not
            // start the module again.
            Assert.Equal(1, Volatile.Read(ref starts));
            Assert.False(starter.IsUp());
        }
    }

    [Fact]
    public void ContinuousStarterStartsTheModuleAgainAfterARestartFailed()
    {
        // A private copy of /bin/true under a unique name, so the test can delete and restore the
        // executable without touching the system one.
        string exe = Path.Combine(Path.GetTempPath(), "module-" + Guid.NewGuid().ToString("N"));
        File.Copy("/bin/true", exe);
        int tries = 0, starts = 0;
        using var starter = new ContinuousModuleStarter(exe, "",
            autoReconnectCallback: () => Interlocked.Increment(ref tries),
            autoReconnectSuccessCallback: () => Interlocked.Increment(ref starts));
        try
        {
            starter.StartModule();
            Assert.True(WaitFor(() => Volatile.Read(ref starts) == 1, 5000));
            // With the file gone, the next restart attempt cannot launch the module.
            File.Delete(exe);

            // The check runs every 5 seconds: the first one after the exit cannot start the missing module, the next one starts it.
            Assert.True(WaitFor(() => Volatile.Read(ref tries) == 2, 10000));
            Thread.Sleep(1000);
            File.Copy("/bin/true", exe);
            // tries counts the first start and the failed restart, which makes 2; once the file is
            // back, a later check starts the module and raises starts to 2.
            Assert.True(WaitFor(() => Volatile.Read(ref starts) == 2, 10000));
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this cleanup works whether or not
            // the copy exists at this point.
            File.Delete(exe);
        }
    }
}
