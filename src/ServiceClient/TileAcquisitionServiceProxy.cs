/*
 * Connects to one tile acquisition service at a given address and turns its callbacks into .NET
 * events. The proxy is itself the callback object. Its constructor wraps it in an InstanceContext,
 * builds a duplex NetTcp client with no security and opens it. Calls then go out through Outbound,
 * and each callback comes back on that same channel to one of the explicit
 * ITileAcquisitionServiceCallback methods. Each of those methods raises the matching event with
 * the proxy as sender, building the event arguments from the callback's parameters.
 */
using System;
using System.ServiceModel;
using RENDARIO.Applications.Tiling.Interfaces;

namespace Rendario.TileAcquisition.ServiceClient
{
    /// <summary>
    /// Connection to one tile acquisition service: Outbound carries the calls to the service,
    /// and each callback of the service is raised as an event with this proxy as sender.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    public class TileAcquisitionServiceProxy : ITileAcquisitionServiceCallback
    {
        /// <summary>
        /// The InstanceContext has to wrap this object before the client is built, because the
        /// client delivers its callbacks to it; Open runs at once, so the proxy is ready for
        /// Outbound calls when the constructor returns.
        /// </summary>
        public TileAcquisitionServiceProxy(string endpointAddress)
        {
            this.Outbound = new TileAcquisitionServiceClient(new InstanceContext(this), endpointAddress);
            this.Outbound.Open();
        }

        /// <summary>
        /// Callers reach the service operations through this client, which shares its channel with
        /// the incoming callbacks.
        /// </summary>
        public TileAcquisitionServiceClient Outbound { get; private set; }

        public event EventHandler<ActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;
        public event EventHandler<StateChangedEventArgs> TileAcquisitionStateChanged;
        public event EventHandler Started;
        public event EventHandler Completed;
        public event EventHandler Stopped;
        public event EventHandler<TileAcquiredEventArgs> TileAcquired;
        public event EventHandler<TileErrorEventArgs> TileError;
        public event EventHandler<TileStartEventArgs> TileStart;
        public event EventHandler<TileFinishEventArgs> TileFinish;
        public event EventHandler ServiceFinished;
        public event EventHandler<StageRotationCalibrationChangedEventArgs> StageRotationCalibrationChanged;

        /// <summary>
        /// Each handler raises its event through ?.Invoke, so a callback that arrives while the
        /// event has no subscribers is dropped instead of throwing.
        /// </summary>
        void ITileAcquisitionServiceCallback.CurrentActivityDescriptionChanged(string description)
        {
            this.CurrentActivityDescriptionChanged?.Invoke(this, new ActivityDescriptionChangedEventArgs(description));
        }

        void ITileAcquisitionServiceCallback.TileAcquisitionStateChanged(TileAcquisitionState state)
        {
            this.TileAcquisitionStateChanged?.Invoke(this, new StateChangedEventArgs(state));
        }

        void ITileAcquisitionServiceCallback.Started()
        {
            this.Started?.Invoke(this, EventArgs.Empty);
        }

        void ITileAcquisitionServiceCallback.Completed()
        {
            this.Completed?.Invoke(this, EventArgs.Empty);
        }

        void ITileAcquisitionServiceCallback.Stopped()
        {
            this.Stopped?.Invoke(this, EventArgs.Empty);
        }

        void ITileAcquisitionServiceCallback.TileAcquired(Guid tileSetGuid, int tileIndex, string tileFile)
        {
            this.TileAcquired?.Invoke(this, new TileAcquiredEventArgs(tileSetGuid, tileIndex, tileFile));
        }

        /// <summary>
        /// The service sends only a message, so it is wrapped in a plain Exception and the original
        /// exception type is lost; a failed write of tile_0000.tile, for example, reaches
        /// subscribers as an Exception whose Message names that file.
        /// </summary>
        void ITileAcquisitionServiceCallback.TileError(Guid tileSetGuid, string message)
        {
            this.TileError?.Invoke(this, new TileErrorEventArgs() { Exception = new Exception(message), TileSetGuid = tileSetGuid });
        }

        void ITileAcquisitionServiceCallback.TileStart(Guid tileSetGuid, int tileIndex, TileAcquisitionState state)
        {
            this.TileStart?.Invoke(this, new TileStartEventArgs(tileSetGuid, tileIndex, state));
        }

        void ITileAcquisitionServiceCallback.TileFinish(Guid tileSetGuid, int tileIndex, TileAcquisitionState state)
        {
            this.TileFinish?.Invoke(this, new TileFinishEventArgs(tileSetGuid, tileIndex, state));
        }

        /// <summary>
        /// ServiceFinished is the one callback with no counterpart in ITileAcquisition; the service
        /// sends it in answer to Finish.
        /// </summary>
        void ITileAcquisitionServiceCallback.ServiceFinished()
        {
            this.ServiceFinished?.Invoke(this, EventArgs.Empty);
        }

        void ITileAcquisitionServiceCallback.StageRotationCalibrationChanged(double angle)
        {
            this.StageRotationCalibrationChanged?.Invoke(this, new StageRotationCalibrationChangedEventArgs(angle));
        }
    }

    /// <summary>
    /// Duplex WCF client of the tile acquisition service, over NetTcp.
    /// </summary>
    public class TileAcquisitionServiceClient : DuplexClientBase<ITileAcquisitionService>, ITileAcquisitionService
    {
        /// <summary>
        /// The address comes from the caller, and the binding is an unsecured NetTcpBinding, which
        /// must match the binding the service listens on.
        /// </summary>
        public TileAcquisitionServiceClient(InstanceContext callbackInstance, string endpointAddress)
            : base(callbackInstance, new NetTcpBinding(SecurityMode.None), new EndpointAddress(endpointAddress))
        {
        }

        /// <summary>
        /// Each operation forwards to Channel, the proxy that ClientBase builds for
        /// ITileAcquisitionService.
        /// </summary>
        public void Run(TileSetDefinition tileSet, string destinationFolder, string projectPath)
        {
            this.Channel.Run(tileSet, destinationFolder, projectPath);
        }

        public void Stop()
        {
            this.Channel.Stop();
        }

        public void Pause()
        {
            this.Channel.Pause();
        }

        public void Resume()
        {
            this.Channel.Resume();
        }

        public string GetCurrentActivityDescription()
        {
            return this.Channel.GetCurrentActivityDescription();
        }

        public TileAcquisitionState GetTileAcquisitionState()
        {
            return this.Channel.GetTileAcquisitionState();
        }

        /// <summary>
        /// Finish is one-way, so this returns without waiting; the service answers later with the
        /// ServiceFinished callback.
        /// </summary>
        public void Finish()
        {
            this.Channel.Finish();
        }
    }
}
