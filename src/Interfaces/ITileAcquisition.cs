using System;

namespace RENDARIO.Applications.Tiling.Interfaces
{
    /// <summary>
    /// An engine that acquires the tiles of a tile set and reports its progress through events.
    /// </summary>
    public interface ITileAcquisition
    {
        void Run(TileSetDefinition tileSet, string destinationFolder, string projectPath);
        void Stop();
        void Pause();
        void Resume();

        string CurrentActivityDescription { get; }
        TileAcquisitionState TileAcquisitionState { get; }

        event EventHandler<ActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;
        event EventHandler<StateChangedEventArgs> TileAcquisitionStateChanged;
        event EventHandler<TileAcquiredEventArgs> TileAcquired;
        event EventHandler<TileErrorEventArgs> TileError;
        event EventHandler<TileStartEventArgs> TileStart;
        event EventHandler<TileFinishEventArgs> TileFinish;
        event EventHandler<StageRotationCalibrationChangedEventArgs> StageRotationCalibrationChanged;
        event EventHandler Started;
        event EventHandler Completed;
        event EventHandler Stopped;
    }

    /// <summary>
    /// A builder of tile acquisition engines, used by TileAcquisitionEngineFactory.
    /// </summary>
    public interface ITileAcquisitionFactory
    {
        ITileAcquisition Create();
    }
}
