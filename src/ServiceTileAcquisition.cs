using System;
using System.Linq;
using RENDARIO.Applications.Tiling.Interfaces;
using Rendario.TileAcquisition.ServiceClient;
using Rendario.Applications.Perseus.DispatcherServiceClient;
using System.ServiceModel;

namespace RENDARIO.Applications.Tiling.Framework
{
    /// <summary>
    /// This class presents a tile acquisition service that is actually implemented as an
    /// independent service. Clients can use this class as a thread neutral proxy to the
    /// service.
    /// </summary>
    /// <remarks>Invoking a method of this class will cause a service process to be created, if there
    /// is not one currently running. Additionally, the service process is running multiple threads.
    /// As a result, clients should use the synchronization techniques provided by C#/.NET in dealing
    /// with the events, etc.
    /// </remarks>
    public class ServiceTileAcquisition : ITileAcquisition, IDisposable
    {
        #region fields

        /// <summary>
        /// Proxy object to the out-of-process service that provides the actual tile acquisition.
        /// </summary>
        private TileAcquisitionServiceProxy tileAcquisitionServiceProxy;

        /// <summary>
        /// Backing field for the CurrentActivityDescriptionChanged event.
        /// </summary>
        private EventHandler<ActivityDescriptionChangedEventArgs> currentActivityDescriptionChanged;
        /// <summary>
        /// Backing field for the TileAcquisitionStateChanged event.
        /// </summary>
        private EventHandler<StateChangedEventArgs> tileAcquisitionStateChanged;
        /// <summary>
        /// Backing field for the TileAcquired event.
        /// </summary>
        private EventHandler<TileAcquiredEventArgs> tileAcquired;
        /// <summary>
        /// Backing field for the TileError event.
        /// </summary>
        private EventHandler<TileErrorEventArgs> tileError;
        /// <summary>
        /// Backing field for the TileStart event.
        /// </summary>
        private EventHandler<TileStartEventArgs> tileStart;
        /// <summary>
        /// Backing field for the TileFinish event.
        /// </summary>
        private EventHandler<TileFinishEventArgs> tileFinish;
        /// <summary>
        /// Backing field for the StageRotationCalibrationChanged event.
        /// </summary>
        private EventHandler<StageRotationCalibrationChangedEventArgs> stageRotationCalibrationChanged;
        /// <summary>
        /// Backing field for the Started event.
        /// </summary>
        private EventHandler started;
        /// <summary>
        /// Backing field for the Completed event.
        /// </summary>
        private EventHandler completed;
        /// <summary>
        /// Backing field for the Stopped event.
        /// </summary>
        private EventHandler stopped;

        /// <summary>
        /// Lock object to control creation of the service.
        /// </summary>
        /// <remarks>
        /// If cross-process synchronization must be included the CrossProcessSynchronizationObject
        /// class could be used.
        /// </remarks>
        private Object creationLock = new Object();
        /// <summary>
        /// Lock object to control access to the proxy object and it's reference.
        /// </summary>
        /// <remarks>
        /// If cross-process synchronization must be included the CrossProcessSynchronizationObject
        /// class could be used.
        /// </remarks>
        private Object referenceLock = new Object();
        #endregion fields

        public ServiceTileAcquisition()
        {
        }

        /// <summary>
        /// Creates a service to perform the requested operation.
        /// </summary>
        /// <param name="cmdArguments">Arguments to be passed to the newly created service.</param>
        private TileAcquisitionServiceProxy CreateTileAcquisitionService(string cmdArguments)
        {
            // Serializes creation so that two concurrent Run calls cannot start two service
            // processes. A second caller waits here and then picks up the first caller's proxy
            // through GetCurrentService.
            lock (creationLock)
            {
                // An existing proxy is reused only while its outbound channel is Opened. A faulted
                // or closed proxy counts as absent, and a new service is requested.
                TileAcquisitionServiceProxy service = GetCurrentService();
                if (service != null) { return service; }
                DispatcherServiceClient dispatcher = new DispatcherServiceClient();
                string endpointAddress;
                try
                {
                    // The dispatcher starts the service process with cmdArguments and returns the
                    // endpoint address the new proxy connects to.
                    endpointAddress = dispatcher.CreateRendarioService(RendarioService.TileAcquisitionService, cmdArguments);
                    // Closes the dispatcher client only after a successful call. The failure path
                    // aborts instead, because Close on a faulted WCF channel can itself throw and
                    // would hide the original exception.
                    dispatcher.Close();
                }
                catch
                {
                    dispatcher.Abort();
                    // The bare throw keeps the original stack trace for the caller of Run.
                    throw;
                }
                // The proxy is built but not yet published. Until the assignment below, every
                // forwarding handler compares against the old field value and drops whatever this
                // proxy raises.
                service = new TileAcquisitionServiceProxy(endpointAddress);

                // Register for error notifications from the channel.
                service.Outbound.InnerChannel.Faulted += this.InnerChannel_Faulted;
                // Both Faulted and Closed are handled on the inner channel, and both tear the
                // proxy down. A fault shows up as TileError and a close as Stopped.
                service.Outbound.InnerChannel.Closed += this.InnerChannel_Closed;

                // Register for event notifications from the service.
                service.CurrentActivityDescriptionChanged += OnCurrentActivityChanged;
                service.Started += OnStarted;
                service.Completed += OnCompleted;
                service.Stopped += OnStopped;
                service.TileAcquired += OnTileAcquired;
                service.TileError += OnTileError;
                service.TileStart += OnTileStart;
                service.TileFinish += OnTileFinish;
                service.TileAcquisitionStateChanged += OnTileAcquisitionStateChanged;
                service.StageRotationCalibrationChanged += OnStageRotationCalibrationChanged;
                // ServiceFinished must be subscribed together with the others. CleanupAfterService
                // removes exactly this set, and a handler missing from either list would leave
                // this instance attached to, or deaf to, the proxy.
                service.ServiceFinished += OnServiceFinished;

                // The reference is published under referenceLock, the same lock GetCurrentService
                // and every handler read it under, so they never see a half-registered proxy.
                lock (referenceLock)
                {
                    this.tileAcquisitionServiceProxy = service;
                }

                return this.tileAcquisitionServiceProxy;
            }
        }

        /// <summary>
        /// Returns the current service if it exists and is still operational.
        /// </summary>
        private TileAcquisitionServiceProxy GetCurrentService()
        {
            // Returns null when no proxy was ever created, after cleanup, or while the channel is
            // in any state other than Opened.
            lock (referenceLock)
            {
                if (this.tileAcquisitionServiceProxy != null
                    && this.tileAcquisitionServiceProxy.Outbound.State == CommunicationState.Opened)
                {
                    return this.tileAcquisitionServiceProxy;
                }
            }
            return null;
        }

        /// <summary>
        /// Does any cleanup, etc. after the service has been determined to be unusable.
        /// </summary>
        private void CleanupAfterService(TileAcquisitionServiceProxy proxy)
        {
            // Unsubscribes first so a discarded proxy can no longer raise events through this
            // instance. Most callers already hold referenceLock. Monitor locks are reentrant, so
            // the nested lock below does not deadlock.
            proxy.Outbound.InnerChannel.Faulted -= this.InnerChannel_Faulted;
            proxy.Outbound.InnerChannel.Closed -= this.InnerChannel_Closed;

            // Unregister from event notifications from the service.
            proxy.CurrentActivityDescriptionChanged -= OnCurrentActivityChanged;
            proxy.Started -= OnStarted;
            proxy.Completed -= OnCompleted;
            proxy.Stopped -= OnStopped;
            proxy.TileAcquired -= OnTileAcquired;
            proxy.TileError -= OnTileError;
            proxy.TileFinish -= OnTileFinish;
            proxy.TileStart -= OnTileStart;
            proxy.TileAcquisitionStateChanged -= OnTileAcquisitionStateChanged;
            proxy.StageRotationCalibrationChanged -= OnStageRotationCalibrationChanged;
            proxy.ServiceFinished -= OnServiceFinished;

            lock (referenceLock)
            {
                // The field is cleared only if it still refers to this proxy, so cleanup of an
                // older proxy never discards a newer one.
                if (this.tileAcquisitionServiceProxy == proxy)
                {
                    this.tileAcquisitionServiceProxy = null;
                }
            }
        }

        /// <summary>
        /// Runs a tile set.
        /// </summary>
        /// <param name="tileSet">Tile set to be executed.</param>
        /// <param name="destinationFolder">Destination folder to place the captured tiles.</param>
        /// <param name="projectPath">Optional path of a project file to be created.</param>
        public void Run(TileSetDefinition tileSet, string destinationFolder, string projectPath)
        {
            // Run is the only operation that starts a service process. It passes no command
            // arguments and reuses a running service if one is operational.
            TileAcquisitionServiceProxy service = CreateTileAcquisitionService("");
            if (service != null)
            {
                service.Outbound.Run(tileSet, destinationFolder, projectPath);
            }
        }

        /// <summary>
        /// Stop tile acquisition.
        /// </summary>
        public void Stop()
        {
            // Stop, Pause and Resume are silent no-ops when no operational service exists. They
            // never start a process.
            TileAcquisitionServiceProxy service = GetCurrentService();
            if (service != null)
            {
                service.Outbound.Stop();
            }
        }

        /// <summary>
        /// Pause the current tile acquisition.
        /// </summary>
        public void Pause()
        {
            TileAcquisitionServiceProxy service = GetCurrentService();
            if (service != null)
            {
                service.Outbound.Pause();
            }
        }

        /// <summary>
        /// Resume the current tile acquisition.
        /// </summary>
        public void Resume()
        {
            TileAcquisitionServiceProxy service = GetCurrentService();
            if (service != null)
            {
                service.Outbound.Resume();
            }
        }

        /// <summary>
        /// Returns a description of the current activity or an empty string.
        /// </summary>
        /// <remarks>This information may be useful when displaying progress or in error reporting.
        /// The current activity will change as the tile acquisition state changes, e.g. scanning.
        /// </remarks>
        public string CurrentActivityDescription
        {
            get 
            {
                TileAcquisitionServiceProxy service = GetCurrentService();
                if (service != null)
                {
                    // This is a synchronous call across the process boundary on every read of the
                    // property.
                    return service.Outbound.GetCurrentActivityDescription();
                }
                // With no operational service, the description is empty rather than null.
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns the current tile state
        /// </summary>
        public TileAcquisitionState TileAcquisitionState
        {
            get 
            {
                TileAcquisitionServiceProxy service = GetCurrentService();
                if (service != null)
                {
                    // This is a synchronous call to the service on every read.
                    return service.Outbound.GetTileAcquisitionState();
                }
                // With no operational service, the reported state is ReadyForNextProcess, so the
                // caller may start a new Run.
                return TileAcquisitionState.ReadyForNextProcess;
            }
        }
        #region notification handlers
        /// <summary>
        /// Notification from the selected communication channel that is has been closed.
        /// </summary>
        private void InnerChannel_Closed(object sender, EventArgs e)
        {
            EventHandler closed;
            lock (referenceLock)
            {
                // Here the sender is the WCF inner channel, not the proxy. Comparing it against
                // the current proxy's channel ignores notifications from channels already cleaned
                // up or replaced.
                if (this.tileAcquisitionServiceProxy == null
                    || !Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy.Outbound.InnerChannel))
                {
                    return;
                }
                CleanupAfterService(tileAcquisitionServiceProxy);
                // The delegate is copied under the lock and invoked after releasing it.
                // Subscribers then run without holding referenceLock, and other threads are not
                // blocked for the duration of the handlers. A closed channel is reported to
                // clients as Stopped.
                closed = this.stopped;
            }
            if (closed != null) { closed(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Notification from the selected communication channel that it has encountered a fatal error.
        /// </summary>
        private void InnerChannel_Faulted(object sender, EventArgs e)
        {
            EventHandler<TileErrorEventArgs> faulted;
            lock (referenceLock)
            {
                if (this.tileAcquisitionServiceProxy == null
                    || !Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy.Outbound.InnerChannel))
                {
                    return;
                }
                CleanupAfterService(tileAcquisitionServiceProxy);
                // A channel fault is surfaced through TileError, not as a separate event. After
                // cleanup, the next Run creates a new service.
                faulted = this.tileError;
            }
            if (faulted != null)
            {
                // The event carries Guid.Empty as TileSetGuid because a channel fault is not tied
                // to a known tile set.
                faulted(this, new TileErrorEventArgs() { Exception = new Exception("Tile Acquisition service stopped unexpectedly."), TileSetGuid = Guid.Empty });
            }
        }

        /// <summary>
        /// Fowards the service's notification that the current activity description has changed.
        /// </summary>
        private void OnCurrentActivityChanged(object sender, ActivityDescriptionChangedEventArgs args)
        {
            EventHandler<ActivityDescriptionChangedEventArgs> current;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                current = this.currentActivityDescriptionChanged;
            }
            // Forwarded with this instance as sender so clients never see the proxy. The args
            // object is passed through unchanged.
            if (current != null) { current(this, args); }
        }

        /// <summary>
        /// Fowards the service's notification that the service's tile acquisition state has changed.
        /// </summary>
        private void OnTileAcquisitionStateChanged(object sender, StateChangedEventArgs args)
        {
            EventHandler<StateChangedEventArgs> current;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                current = this.tileAcquisitionStateChanged;
            }
            if (current != null) { current(this, args); }
        }

        /// <summary>
        /// Fowards the service's notification that a tile acquisition is beginning.
        /// </summary>
        private void OnTileStart(object sender, TileStartEventArgs args)
        {
            EventHandler<TileStartEventArgs> current;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                current = this.tileStart;
            }
            if (current != null) { current(this, args); }
        }

        /// <summary>
        /// Fowards the service's notification that a tile acquisition is complete.
        /// </summary>
        private void OnTileFinish(object sender, TileFinishEventArgs args)
        {
            EventHandler<TileFinishEventArgs> current;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                current = this.tileFinish;
            }
            if (current != null) { current(this, args); }
        }

        /// <summary>
        /// Fowards the service's notification that a tile has been acquired.
        /// </summary>
        private void OnTileAcquired(object sender, TileAcquiredEventArgs args)
        {
            EventHandler<TileAcquiredEventArgs> current;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                current = this.tileAcquired;
            }
            if (current != null) { current(this, args); }
        }

        /// <summary>
        /// Fowards the service's notification that an error was encountered during tile acquisition.
        /// </summary>
        private void OnTileError(object sender, TileErrorEventArgs args)
        {
            // Errors are fatal.
            EventHandler<TileErrorEventArgs> current;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                // Errors end the session. The proxy is released before the event is raised, so a
                // TileError subscriber that calls Run gets a fresh service.
                CleanupAfterService(tileAcquisitionServiceProxy);
                current = this.tileError;
            }
            if (current != null) { current(this, args); }
        }

        /// <summary>
        /// Forwards the service's notification that tile acquisition has begun.
        /// </summary>
        private void OnStarted(object sender, EventArgs e)
        {
            EventHandler started;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                started = this.started;
            }
            if (started != null) { started(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Forwards the service's notification that tile acquisition has completed.
        /// </summary>
        private void OnCompleted(object sender, EventArgs e)
        {
            EventHandler completed;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                // Completion releases the proxy, and later Stop, Pause and Resume calls become
                // no-ops until the next Run.
                CleanupAfterService(tileAcquisitionServiceProxy);
                completed = this.completed;
            }
            if (completed != null) { completed(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Forwards notification from the service that tile acquisition was stopped.
        /// </summary>
        private void OnStopped(object sender, EventArgs e)
        {
            EventHandler stopped;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                // Unlike OnCompleted and OnServiceFinished, a Stopped notification from the
                // service keeps the proxy current. The same service is reused by the next Run
                // while its channel stays open.
                stopped = this.stopped;
            }
            if (stopped != null) { stopped(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Forwards notification from the service that the service process is finished.
        /// </summary>
        /// <remarks>This will be the situation is the service is stopped by an outside user.</remarks>
        private void OnServiceFinished(object sender, EventArgs e)
        {
            EventHandler stopped;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                // The service process ending is reported to clients as Stopped, after the proxy
                // has been released.
                CleanupAfterService(tileAcquisitionServiceProxy);
                stopped = this.stopped;
            }
            if (stopped != null) { stopped(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Forwards notification from the service that the stage rotation calibration has been changed.
        /// </summary>
        private void OnStageRotationCalibrationChanged(object sender, StageRotationCalibrationChangedEventArgs e)
        {
            // Follows the same pattern: the sender is checked and the delegate is copied under
            // referenceLock, then invoked outside it.
            EventHandler<StageRotationCalibrationChangedEventArgs> changed;
            lock (referenceLock)
            {
                // This is early in the method for performance. We deliberately don't have any synchronization
                // after so just don't want to block other threads for very long if we don't need to.
                if (!Object.ReferenceEquals(sender, this.tileAcquisitionServiceProxy))
                {
                    return;
                }
                changed = this.stageRotationCalibrationChanged;
            }
            if (changed != null) { changed(this, e); }
        }
        #endregion notification handlers

        #region interface events
        /// <summary>
        /// Notification that the current activity description has changed.
        /// </summary>
        public event EventHandler<ActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged
        {
            // The add and remove accessors only change the local backing field. Subscribing never
            // creates or contacts the service.
            add { this.currentActivityDescriptionChanged += value; }
            remove { this.currentActivityDescriptionChanged -= value; }
        }

        /// <summary>
        /// Notification that the tile acquisition state has changed.
        /// </summary>
        public event EventHandler<StateChangedEventArgs> TileAcquisitionStateChanged
        {
            add { this.tileAcquisitionStateChanged += value; }
            remove { this.tileAcquisitionStateChanged -= value; }
        }

        /// <summary>
        /// Notfication that the currently executing tile set has acquired a tile.
        /// </summary>
        public event EventHandler<TileAcquiredEventArgs> TileAcquired
        {
            add { this.tileAcquired += value; }
            remove { this.tileAcquired -= value; }
        }

        /// <summary>
        /// Notification that an error has occured while performing tile acquisition.
        /// </summary>
        public event EventHandler<TileErrorEventArgs> TileError
        {
            add { this.tileError += value; }
            remove { this.tileError -= value; }
        }

        /// <summary>
        /// Sent as soon as tile acquisition begins, with the initial state.
        /// </summary>
        public event EventHandler<TileStartEventArgs> TileStart
        {
            add { this.tileStart += value; }
            remove { this.tileStart -= value; }
        }

        /// <summary>
        /// Sent as soon as tile acquisition terminates, with the final state.
        /// </summary>
        public event EventHandler<TileFinishEventArgs> TileFinish
        {
            add { this.tileFinish += value; }
            remove { this.tileFinish -= value; }
        }
        /// <summary>
        /// Sent from the selected tile acquisition service when some metadata changes
        /// </summary>
        public event EventHandler<StageRotationCalibrationChangedEventArgs> StageRotationCalibrationChanged
        {
            add { this.stageRotationCalibrationChanged += value; }
            remove { this.stageRotationCalibrationChanged -= value; }
        }

        /// <summary>
        /// Notfication that the tile acquisition service has begun execution and will now report events.
        /// </summary>
        public event EventHandler Started
        {
            add { this.started += value; }
            remove { this.started -= value; }
        }

        /// <summary>
        /// Notification that the tile acquisition service has finished execution, and will now stop reporting events.
        /// </summary>
        public event EventHandler Completed
        {
            add { this.completed += value; }
            remove { this.completed -= value; }
        }

        /// <summary>
        /// Notification that the tile acquisition service has been stopped, and will now cease to report events.
        /// </summary>
        public event EventHandler Stopped
        {
            add { this.stopped += value; }
            remove { this.stopped -= value; }
        }
        #endregion

        #region IDisposable interface implementation
        /// <summary>
        /// IDisposable implementation.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Dispose asks an operational service to finish. It does not start a service if none
            // is running, and it leaves the proxy reference and subscriptions as they are.
            TileAcquisitionServiceProxy service = GetCurrentService();
            if (service != null)
            {
                service.Outbound.Finish();
            }
        }
        #endregion
    }
}
