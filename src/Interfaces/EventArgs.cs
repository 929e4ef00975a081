using System;

namespace RENDARIO.Applications.Tiling.Interfaces
{
    public class ActivityDescriptionChangedEventArgs : EventArgs
    {
        public ActivityDescriptionChangedEventArgs(string description)
        {
            this.Description = description;
        }

        public string Description { get; private set; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(TileAcquisitionState state)
        {
            this.State = state;
        }

        public TileAcquisitionState State { get; private set; }
    }

    /// <summary>
    /// Identifies a tile of a tile set and the acquisition state it was reported with.
    /// </summary>
    public abstract class TileEventArgs : EventArgs
    {
        protected TileEventArgs(Guid tileSetGuid, int tileIndex, TileAcquisitionState state)
        {
            this.TileSetGuid = tileSetGuid;
            this.TileIndex = tileIndex;
            this.State = state;
        }

        public Guid TileSetGuid { get; private set; }
        public int TileIndex { get; private set; }
        public TileAcquisitionState State { get; private set; }
    }

    /// <summary>
    /// A tile's acquisition begins, with the initial state.
    /// </summary>
    public class TileStartEventArgs : TileEventArgs
    {
        public TileStartEventArgs(Guid tileSetGuid, int tileIndex, TileAcquisitionState state)
            : base(tileSetGuid, tileIndex, state)
        {
        }
    }

    /// <summary>
    /// A tile's acquisition terminates, with the final state.
    /// </summary>
    public class TileFinishEventArgs : TileEventArgs
    {
        public TileFinishEventArgs(Guid tileSetGuid, int tileIndex, TileAcquisitionState state)
            : base(tileSetGuid, tileIndex, state)
        {
        }
    }

    public class TileAcquiredEventArgs : EventArgs
    {
        public TileAcquiredEventArgs(Guid tileSetGuid, int tileIndex, string tileFile)
        {
            this.TileSetGuid = tileSetGuid;
            this.TileIndex = tileIndex;
            this.TileFile = tileFile;
        }

        public Guid TileSetGuid { get; private set; }
        public int TileIndex { get; private set; }
        /// <summary>
        /// Path of the captured tile's file.
        /// </summary>
        public string TileFile { get; private set; }
    }

    public class TileErrorEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public Guid TileSetGuid { get; set; }
    }

    public class StageRotationCalibrationChangedEventArgs : EventArgs
    {
        public StageRotationCalibrationChangedEventArgs(double angle)
        {
            this.Angle = angle;
        }

        /// <summary>
        /// The stage rotation calibration angle, in degrees.
        /// </summary>
        public double Angle { get; private set; }
    }
}
