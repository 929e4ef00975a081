// Runs a tile set of four tiles through the engine that TileAcquisitionEngineFactory builds, and
// prints each event as it arrives. Usage: Example.exe DESTINATION_FOLDER [PROJECT_PATH]
using System;
using System.IO;
using System.Threading;
using RENDARIO.Applications.Tiling.Framework;
using RENDARIO.Applications.Tiling.Interfaces;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without a destination folder there is nowhere to write tiles, so the program prints
            // usage and exits with code 2 before any engine exists.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example.exe DESTINATION_FOLDER [PROJECT_PATH]");
                return 2;
            }
            // The engine is built from ServiceTileAcquisition's assembly-qualified type name, the
            // same way the tests create it.
            ITileAcquisition engine = TileAcquisitionEngineFactory.CreateTileAcquisitionEngine(typeof(ServiceTileAcquisition).AssemblyQualifiedName);
            // Completed, Stopped and TileError each end a run, so whichever of them arrives first
            // sets this and releases Main.
            ManualResetEvent ended = new ManualResetEvent(false);
            engine.Started += (s, e) => Console.WriteLine("Started");
            engine.TileAcquisitionStateChanged += (s, e) => Console.WriteLine("State: {0}", e.State);
            engine.CurrentActivityDescriptionChanged += (s, e) => Console.WriteLine("Activity: {0}", e.Description);
            engine.StageRotationCalibrationChanged += (s, e) => Console.WriteLine("Stage rotation calibration: {0} degrees", e.Angle);
            engine.TileStart += (s, e) => Console.WriteLine("TileStart {0}", e.TileIndex);
            engine.TileAcquired += (s, e) => Console.WriteLine("TileAcquired {0}: {1}", e.TileIndex, e.TileFile);
            engine.TileFinish += (s, e) => Console.WriteLine("TileFinish {0}", e.TileIndex);
            engine.Completed += (s, e) =>
            {
                Console.WriteLine("Completed");
                ended.Set();
            };
            engine.Stopped += (s, e) =>
            {
                Console.WriteLine("Stopped");
                ended.Set();
            };
            engine.TileError += (s, e) =>
            {
                Console.WriteLine("TileError in tile set {0}: {1}", e.TileSetGuid, e.Exception.Message);
                ended.Set();
            };

            // A 2 x 2 grid of tiles, 1 mm apart, in a serpentine order.
            TileSetDefinition tileSet = new TileSetDefinition() { Guid = Guid.NewGuid() };
            tileSet.TilePositions.Add(new StagePosition(0, 0));
            tileSet.TilePositions.Add(new StagePosition(1, 0));
            tileSet.TilePositions.Add(new StagePosition(1, 1));
            tileSet.TilePositions.Add(new StagePosition(0, 1));
            // Created before Run so the tile files have a folder to go into; CreateDirectory does
            // nothing if the folder already exists.
            Directory.CreateDirectory(args[0]);
            // The project path is passed only when a second argument was given, and null
            // otherwise.
            engine.Run(tileSet, args[0], args.Length > 1 ? args[1] : null);
            // Events arrive on other threads, so Main blocks here until an ending event; the
            // engine is then disposed through IDisposable, which ITileAcquisition itself does not
            // declare.
            ended.WaitOne();
            ((IDisposable) engine).Dispose();
            // The exit code is 0 however the run ended, including Stopped or TileError.
            return 0;
        }
    }
}
