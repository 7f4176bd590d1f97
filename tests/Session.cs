// Test helpers: one loaded mod per test run, started as the example starts it, signed in through
// the settings window's Connect button.
using Verse;
using WorldOfRim.Example;
using WorldOfRim.Infrastructure;
using WorldOfRim.Pawns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldOfRim.Tests;

public class Session
{
    public Session()
    {
        Environment.SetEnvironmentVariable("WORLDOFRIM_HOST_DATA", Directory.CreateTempSubdirectory("wor-tests").FullName);
        Environment.SetEnvironmentVariable("WORLDOFRIM_BACKEND_URL", null);
        HostInput.Quiet = true;
        HostStart.StartBackend();
        HostStart.LoadMod();
        Connect();
        // Tests begin once the uploads that sign-in started have ended, so that none of them
        // overlaps a test that makes the backend fail.
        WaitFor(() => Logged("Defs : 100% terminé") && Logged("Traductions : 100% terminé") && Logged("Textures : 100% terminé"));
    }

    public static void Connect()
    {
        Run("settings", "click Connect");
        WaitFor(() => TwitchAuth.IsAuthenticated && WorldPawnPool.Loaded);
        Run("close");
    }

    public static void Run(params string[] commands)
    {
        foreach (var c in commands) Commands.Run(c);
    }

    public static bool Logged(string part) => Count(part) > 0;

    /// <summary>How many log lines so far contain part.</summary>
    public static int Count(string part)
    {
        lock (Log.Lines) return Log.Lines.Count(l => l.Contains(part));
    }

    /// <summary>Pumps queued events until the condition holds; fails after 15 seconds.</summary>
    public static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            LongEventHandler.Pump();
            Thread.Sleep(20);
        }
        LongEventHandler.Pump();
    }
}

[CollectionDefinition("session")]
public class SessionCollection : ICollectionFixture<Session> { }
