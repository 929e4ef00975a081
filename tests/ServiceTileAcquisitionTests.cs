/*
 * Tests the service-backed engine end to end. Each test in ServiceTileAcquisitionTests hosts a
 * StandInDispatcherService, creates the engine through TileAcquisitionEngineFactory and records
 * its events with a Recorder, which turns each event into a short string, appends it under a lock
 * and wakes any waiting test. The tests check the reported events, the written tile and project
 * files, pausing, stopping and error reporting. They also count the services the dispatcher
 * started, which shows whether a run reused the service or got a new one. A separate class checks
 * the engine with no dispatcher listening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using RENDARIO.Applications.Tiling.Framework;
using RENDARIO.Applications.Tiling.Interfaces;
using StandIns;
using Xunit;

// The tests share the dispatcher's port, and one of them needs it closed.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the engine as a caller creates it, against the stand-in dispatcher hosted at the address
/// of App.config.
/// </summary>
public class ServiceTileAcquisitionTests : IDisposable
{
    /// <summary>
    /// This dispatcher's ServiceHosts list counts the services the engine requested, and the tests
    /// assert on that count.
    /// </summary>
    private readonly StandInDispatcherService dispatcher = new StandInDispatcherService();
    private readonly ServiceHost dispatcherHost;
    /// <summary>
    /// Field initializers run before the constructor body, so the engine is created before the
    /// dispatcher host is open.
    /// </summary>
    private readonly ITileAcquisition engine =
        TileAcquisitionEngineFactory.CreateTileAcquisitionEngine(typeof(ServiceTileAcquisition).AssemblyQualifiedName);
    private readonly Recorder recorder;

    public ServiceTileAcquisitionTests()
    {
        // The host wraps this one dispatcher instance, so ServiceHosts records every service it
        // starts; with no base address given, its endpoint is read from App.config.
        this.dispatcherHost = new ServiceHost(this.dispatcher);
        this.dispatcherHost.Open();
        this.recorder = new Recorder(this.engine);
    }

    public void Dispose()
    {
        // Closed after each test so that the next test's constructor can open the same address
        // again.
        this.dispatcherHost.Close();
    }

    [Fact]
    public void RunReportsEveryTileWritesItsFilesAndASecondRunReusesTheService()
    {
        string folder = NewFolder();
        string projectPath = Path.Combine(folder, "tiles.project");
        // Both runs go to one service, which runs tile sets one after another, so the first
        // Completed ends the three-tile set.
        this.engine.Run(TileSet(3), folder, projectPath);
        this.engine.Run(TileSet(2), NewFolder(), null);
        this.recorder.WaitFor("Completed");

        List<string> expected = new List<string> { "Started" };
        for (int i = 0; i < 3; i++)
        {
            // Tile files are named with four-digit indices, so tile 0 is tile_0000.tile; the
            // recorder keeps only the file name.
            expected.AddRange(new[] { "TileStart " + i, "TileAcquired tile_000" + i + ".tile", "TileFinish " + i });
        }
        expected.Add("Completed");
        List<string> events = this.recorder.Events;
        // Only the tile events, Started and Completed are compared in order; state, activity and
        // rotation events interleave with them and are checked separately.
        Assert.Equal(expected, events.Where(e => e.StartsWith("Tile") || e == "Started" || e == "Completed"));
        Assert.Contains("State Scanning", events);
        // TileSet(3) puts tile i at (i, i), so the third tile is at (2, 2), and the activity text
        // counts from 1, giving "3 of 3".
        Assert.Contains("Activity Acquiring tile 3 of 3 at (2, 2)", events);
        Assert.Equal(3, Directory.GetFiles(folder, "*.tile").Length);
        // The project file holds one tab-separated line per tile: file, X and Y.
        Assert.Equal(3, File.ReadAllLines(projectPath).Length);
        // A single dispatcher request for both runs shows that the engine kept its first service.
        Assert.Single(this.dispatcher.ServiceHosts);
    }

    [Fact]
    public void StopEndsTheRunAndTheNextRunReusesTheService()
    {
        this.StopAfterTheFirstTile();
        // The stop came after tile 0 finished, so the five-tile run must end before its last tile.
        Assert.DoesNotContain("TileFinish 4", this.recorder.Events);

        this.engine.Run(TileSet(1), NewFolder(), null);
        this.recorder.WaitFor("Completed");
        Assert.Single(this.dispatcher.ServiceHosts);
    }

    [Fact]
    public void PauseHoldsTheRunUntilResume()
    {
        this.PauseAfterTheFirstTile();
        int acquired = this.recorder.Count("TileAcquired");
        // Half a second is five tile times of 100 ms each, enough for the count to grow if the
        // pause did not hold.
        Thread.Sleep(500);
        Assert.Equal(acquired, this.recorder.Count("TileAcquired"));

        this.engine.Resume();
        this.recorder.WaitFor("Completed");
        // Resume continues from the tile where the run paused, so exactly five tiles are acquired
        // in all, none of them twice.
        Assert.Equal(5, this.recorder.Count("TileAcquired"));
    }

    [Fact]
    public void ProgressReadsTheServiceLiveValues()
    {
        this.PauseAfterTheFirstTile();
        // These properties must read the service's current values: the state is Paused only once
        // the service has entered its wait.
        Assert.Equal(TileAcquisitionState.Paused, this.engine.TileAcquisitionState);
        Assert.Equal(this.recorder.Events.Last(e => e.StartsWith("Activity")), "Activity " + this.engine.CurrentActivityDescription);
        this.engine.Stop();
        this.recorder.WaitFor("Stopped");
        // The service resets its state before it sends Stopped, so the value read back is
        // ReadyForNextProcess.
        Assert.Equal(TileAcquisitionState.ReadyForNextProcess, this.engine.TileAcquisitionState);
    }

    [Fact]
    public void ATileThatCannotBeWrittenEndsTheRunAndTheNextRunGetsANewService()
    {
        TileSetDefinition tileSet = TileSet(2);
        // A destination that is a file, not a folder, makes the first tile's write fail, so the
        // run ends with TileError and a message naming tile_0000.tile.
        string notAFolder = Path.Combine(NewFolder(), "file");
        File.WriteAllText(notAFolder, "");
        this.engine.Run(tileSet, notAFolder, null);
        this.recorder.WaitFor("TileError");
        Assert.Equal(tileSet.Guid, this.recorder.Error.TileSetGuid);
        Assert.Contains("tile_0000.tile", this.recorder.Error.Exception.Message);

        this.engine.Run(TileSet(1), NewFolder(), null);
        this.recorder.WaitFor("Completed");
        // Two hosts show that the engine dropped the failed service and asked the dispatcher for a
        // new one.
        Assert.Equal(2, this.dispatcher.ServiceHosts.Count);
    }

    [Fact]
    public void StageRotationCalibrationReachesTheCaller()
    {
        this.engine.Run(TileSet(2), NewFolder(), null);
        this.recorder.WaitFor("Completed");
        // TileSet(2) steps from (0, 0) to (1, 1), and atan2(1, 1) is 45 degrees, so the rotation
        // reported is 45.
        Assert.Contains("Rotation 45", this.recorder.Events);
    }

    [Fact]
    public void DisposeFinishesTheServiceAndTheNextRunStartsANewOne()
    {
        this.StopAfterTheFirstTile();
        ((IDisposable) this.engine).Dispose();
        // The first Stopped came from StopAfterTheFirstTile, so a second one is awaited here,
        // expected as Dispose finishes the service.
        this.recorder.WaitFor("Stopped", 2);

        this.engine.Run(TileSet(1), NewFolder(), null);
        this.recorder.WaitFor("Completed");
        Assert.Equal(2, this.dispatcher.ServiceHosts.Count);
    }

    /// <summary>
    /// Runs five tiles and pauses the run once the first is finished.
    /// </summary>
    private void PauseAfterTheFirstTile()
    {
        this.engine.Run(TileSet(5), NewFolder(), null);
        this.recorder.WaitFor("TileFinish 0");
        this.engine.Pause();
        // A pause takes effect only at the next tile boundary, so waiting for State Paused makes
        // sure the service is in its wait before the test goes on.
        this.recorder.WaitFor("State Paused");
    }

    /// <summary>
    /// Runs five tiles and stops the run once the first is finished.
    /// </summary>
    private void StopAfterTheFirstTile()
    {
        this.engine.Run(TileSet(5), NewFolder(), null);
        this.recorder.WaitFor("TileFinish 0");
        this.engine.Stop();
        this.recorder.WaitFor("Stopped");
    }

    internal static TileSetDefinition TileSet(int tiles)
    {
        TileSetDefinition tileSet = new TileSetDefinition() { Guid = Guid.NewGuid() };
        for (int i = 0; i < tiles; i++)
        {
            // Tile i sits at (i, i), a step of 1 on each axis from the tile before.
            tileSet.TilePositions.Add(new StagePosition(i, i));
        }
        return tileSet;
    }

    internal static string NewFolder()
    {
        // Each call gets a fresh folder under the temp path, named by a new Guid, so no two runs
        // share files.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    }
}

public class ServiceTileAcquisitionWithoutDispatcherTests
{
    [Fact]
    public void RunThrowsTheOriginalExceptionAndLeavesNoService()
    {
        // Constructed directly, without the factory, and with no dispatcher host open in this
        // class.
        ServiceTileAcquisition engine = new ServiceTileAcquisition();
        Recorder recorder = new Recorder(engine);
        // Stop, Pause, Resume and Dispose before any Run are expected not to throw.
        engine.Stop();
        engine.Pause();
        engine.Resume();
        ((IDisposable) engine).Dispose();

        // Mono's WCF lets the refused connection's own exception through.
        Assert.Throws<SocketException>(() => engine.Run(ServiceTileAcquisitionTests.TileSet(1), ServiceTileAcquisitionTests.NewFolder(), null));
        // Stop after the failed Run must still not throw, and the properties must read back their
        // idle values: an empty activity and ReadyForNextProcess.
        engine.Stop();
        Assert.Equal("", engine.CurrentActivityDescription);
        Assert.Equal(TileAcquisitionState.ReadyForNextProcess, engine.TileAcquisitionState);
        // No event may be raised when no service could be reached.
        Assert.Empty(recorder.Events);
    }
}

/// <summary>
/// Records what an engine reports, in order, and lets a test wait for it.
/// </summary>
internal class Recorder
{
    /// <summary>
    /// Guarded by locking the list itself, which is also the monitor that WaitFor waits on.
    /// </summary>
    private readonly List<string> events = new List<string>();

    public Recorder(ITileAcquisition engine)
    {
        engine.Started += (s, e) => this.Add("Started");
        engine.Completed += (s, e) => this.Add("Completed");
        engine.Stopped += (s, e) => this.Add("Stopped");
        engine.TileAcquisitionStateChanged += (s, e) => this.Add("State " + e.State);
        engine.CurrentActivityDescriptionChanged += (s, e) => this.Add("Activity " + e.Description);
        engine.TileStart += (s, e) => this.Add("TileStart " + e.TileIndex);
        engine.TileAcquired += (s, e) => this.Add("TileAcquired " + Path.GetFileName(e.TileFile));
        engine.TileFinish += (s, e) => this.Add("TileFinish " + e.TileIndex);
        engine.StageRotationCalibrationChanged += (s, e) => this.Add("Rotation " + e.Angle);
        engine.TileError += (s, e) =>
        {
            // Error is set before the name is added, so a test that returns from
            // WaitFor("TileError") can read it.
            this.Error = e;
            this.Add("TileError");
        };
    }

    public TileErrorEventArgs Error { get; private set; }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while events keep arriving.
    /// </summary>
    public List<string> Events
    {
        get
        {
            lock (this.events)
            {
                return new List<string>(this.events);
            }
        }
    }

    public int Count(string prefix)
    {
        return this.Events.Count(e => e.StartsWith(prefix));
    }

    /// <summary>
    /// Waits until name has been recorded count times, matching whole strings, so
    /// WaitFor("Stopped", 2) returns only after the second Stopped; each wait gives up after 10 s
    /// and fails the test, listing the events seen so far.
    /// </summary>
    public void WaitFor(string name, int count = 1)
    {
        lock (this.events)
        {
            while (this.events.Count(e => e == name) < count)
            {
                Assert.True(Monitor.Wait(this.events, 10000), "No " + name + " within 10 s; seen: " + string.Join(", ", this.events));
            }
        }
    }

    private void Add(string name)
    {
        lock (this.events)
        {
            this.events.Add(name);
            // Wakes every waiting WaitFor, and each one rechecks its own condition.
            Monitor.PulseAll(this.events);
        }
    }
}
