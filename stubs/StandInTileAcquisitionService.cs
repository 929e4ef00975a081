// Stand-in for the tile acquisition service, which drives the microscope stage and camera and
// can't be had here. It acquires a tile by writing a blank placeholder file for it, and reports
// its progress through the callback contract.
using System;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using RENDARIO.Applications.Tiling.Interfaces;
using Rendario.TileAcquisition.ServiceClient;

namespace StandIns
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StandInTileAcquisitionService : ITileAcquisitionService
    {
        /// <summary>
        /// Stands in for the time that the stage move and the exposure of one tile take.
        /// </summary>
        private const int TileMilliseconds = 100;

        /// <summary>
        /// Held by the run in progress, so that tile sets run one after another.
        /// </summary>
        private readonly object runLock = new object();
        /// <summary>
        /// Guards the fields below.
        /// </summary>
        private readonly object sync = new object();
        private bool stopRequested;
        private bool paused;
        private bool finished;
        private string activity = String.Empty;
        private TileAcquisitionState state = TileAcquisitionState.ReadyForNextProcess;
        private double? stageRotation;

        public ServiceHost Host { get; set; }

        /// <summary>
        /// Returns at once; the tile set is acquired on a worker thread.
        /// </summary>
        public void Run(TileSetDefinition tileSet, string destinationFolder, string projectPath)
        {
            ITileAcquisitionServiceCallback callback = OperationContext.Current.GetCallbackChannel<ITileAcquisitionServiceCallback>();
            ThreadPool.QueueUserWorkItem(_ => this.Acquire(tileSet, destinationFolder, projectPath, callback));
        }

        public void Stop()
        {
            lock (this.sync)
            {
                this.stopRequested = true;
                Monitor.PulseAll(this.sync);
            }
        }

        public void Pause()
        {
            lock (this.sync)
            {
                this.paused = true;
            }
        }

        public void Resume()
        {
            lock (this.sync)
            {
                this.paused = false;
                Monitor.PulseAll(this.sync);
            }
        }

        public string GetCurrentActivityDescription()
        {
            lock (this.sync)
            {
                return this.activity;
            }
        }

        public TileAcquisitionState GetTileAcquisitionState()
        {
            lock (this.sync)
            {
                return this.state;
            }
        }

        /// <summary>
        /// Ends a run in progress, sends ServiceFinished, then closes the host.
        /// </summary>
        public void Finish()
        {
            ITileAcquisitionServiceCallback callback = OperationContext.Current.GetCallbackChannel<ITileAcquisitionServiceCallback>();
            lock (this.sync)
            {
                this.finished = true;
                this.stopRequested = true;
                Monitor.PulseAll(this.sync);
            }
            lock (this.runLock)
            {
                callback.ServiceFinished();
            }
            ThreadPool.QueueUserWorkItem(_ => this.Host.Close());
        }

        private void Acquire(TileSetDefinition tileSet, string destinationFolder, string projectPath, ITileAcquisitionServiceCallback callback)
        {
            lock (this.runLock)
            {
                lock (this.sync)
                {
                    if (this.finished)
                    {
                        return;
                    }
                    this.stopRequested = false;
                    this.paused = false;
                }
                callback.Started();
                this.CalibrateStageRotation(tileSet, callback);
                this.SetState(TileAcquisitionState.Scanning, callback);
                try
                {
                    StringBuilder project = new StringBuilder();
                    for (int i = 0; i < tileSet.TilePositions.Count; i++)
                    {
                        if (!this.WaitWhilePaused(callback))
                        {
                            this.EndRun(callback);
                            callback.Stopped();
                            return;
                        }
                        StagePosition position = tileSet.TilePositions[i];
                        this.SetActivity(string.Format(CultureInfo.InvariantCulture, "Acquiring tile {0} of {1} at ({2}, {3})",
                                                       i + 1, tileSet.TilePositions.Count, position.X, position.Y), callback);
                        callback.TileStart(tileSet.Guid, i, TileAcquisitionState.Scanning);
                        Thread.Sleep(TileMilliseconds);
                        string file = Path.Combine(destinationFolder, string.Format("tile_{0:D4}.tile", i));
                        File.WriteAllBytes(file, new byte[0]);
                        callback.TileAcquired(tileSet.Guid, i, file);
                        callback.TileFinish(tileSet.Guid, i, TileAcquisitionState.Scanning);
                        project.AppendFormat(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\n", file, position.X, position.Y);
                    }
                    if (!string.IsNullOrEmpty(projectPath))
                    {
                        File.WriteAllText(projectPath, project.ToString());
                    }
                    this.EndRun(callback);
                    callback.Completed();
                }
                catch (Exception ex)
                {
                    this.EndRun(callback);
                    callback.TileError(tileSet.Guid, ex.Message);
                }
            }
        }

        /// <summary>
        /// Holds the run while it is paused. Returns false when the run is to stop.
        /// </summary>
        private bool WaitWhilePaused(ITileAcquisitionServiceCallback callback)
        {
            lock (this.sync)
            {
                if (this.paused && !this.stopRequested)
                {
                    this.SetState(TileAcquisitionState.Paused, callback);
                    while (this.paused && !this.stopRequested)
                    {
                        Monitor.Wait(this.sync);
                    }
                    this.SetState(TileAcquisitionState.Scanning, callback);
                }
                return !this.stopRequested;
            }
        }

        /// <summary>
        /// Measures the stage rotation as the angle, in degrees, of the step from the first tile
        /// position to the second, and reports it when it differs from the last one reported.
        /// </summary>
        private void CalibrateStageRotation(TileSetDefinition tileSet, ITileAcquisitionServiceCallback callback)
        {
            if (tileSet.TilePositions.Count < 2)
            {
                return;
            }
            StagePosition first = tileSet.TilePositions[0];
            StagePosition second = tileSet.TilePositions[1];
            double angle = Math.Atan2(second.Y - first.Y, second.X - first.X) * 180 / Math.PI;
            if (angle != this.stageRotation)
            {
                this.stageRotation = angle;
                callback.StageRotationCalibrationChanged(angle);
            }
        }

        /// <summary>
        /// Clears the activity and returns to ReadyForNextProcess as a run ends.
        /// </summary>
        private void EndRun(ITileAcquisitionServiceCallback callback)
        {
            this.SetActivity(String.Empty, callback);
            this.SetState(TileAcquisitionState.ReadyForNextProcess, callback);
        }

        private void SetState(TileAcquisitionState newState, ITileAcquisitionServiceCallback callback)
        {
            lock (this.sync)
            {
                this.state = newState;
            }
            callback.TileAcquisitionStateChanged(newState);
        }

        private void SetActivity(string description, ITileAcquisitionServiceCallback callback)
        {
            lock (this.sync)
            {
                this.activity = description;
            }
            callback.CurrentActivityDescriptionChanged(description);
        }
    }
}
