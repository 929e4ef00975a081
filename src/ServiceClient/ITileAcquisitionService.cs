/*
 * Declares the WCF duplex contract between a client and the tile acquisition service. The client
 * calls operations that mirror ITileAcquisition, with getters in place of its properties, plus
 * Finish to end the service. The service sends its progress back through the one-way operations of
 * ITileAcquisitionServiceCallback. SessionMode.Required binds each client to one session, and the
 * callbacks return over that session.
 */
using System;
using System.ServiceModel;
using RENDARIO.Applications.Tiling.Interfaces;

namespace Rendario.TileAcquisition.ServiceClient
{
    /// <summary>
    /// The out-of-process tile acquisition service. It reports its progress through
    /// ITileAcquisitionServiceCallback.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ITileAcquisitionServiceCallback))]
    public interface ITileAcquisitionService
    {
        /// <summary>
        /// Two-way, unlike Finish, so the caller waits for the service's reply and sees a fault if
        /// the call fails.
        /// </summary>
        [OperationContract]
        void Run(TileSetDefinition tileSet, string destinationFolder, string projectPath);

        [OperationContract]
        void Stop();

        [OperationContract]
        void Pause();

        [OperationContract]
        void Resume();

        [OperationContract]
        string GetCurrentActivityDescription();

        [OperationContract]
        TileAcquisitionState GetTileAcquisitionState();

        /// <summary>
        /// Asks the service to finish; it answers with ServiceFinished.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Finish();
    }

    /// <summary>
    /// Every callback is one-way, so the service never waits for the client to handle an event.
    /// </summary>
    public interface ITileAcquisitionServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void CurrentActivityDescriptionChanged(string description);

        [OperationContract(IsOneWay = true)]
        void TileAcquisitionStateChanged(TileAcquisitionState state);

        [OperationContract(IsOneWay = true)]
        void Started();

        [OperationContract(IsOneWay = true)]
        void Completed();

        [OperationContract(IsOneWay = true)]
        void Stopped();

        [OperationContract(IsOneWay = true)]
        void TileAcquired(Guid tileSetGuid, int tileIndex, string tileFile);

        [OperationContract(IsOneWay = true)]
        void TileError(Guid tileSetGuid, string message);

        [OperationContract(IsOneWay = true)]
        void TileStart(Guid tileSetGuid, int tileIndex, TileAcquisitionState state);

        [OperationContract(IsOneWay = true)]
        void TileFinish(Guid tileSetGuid, int tileIndex, TileAcquisitionState state);

        [OperationContract(IsOneWay = true)]
        void ServiceFinished();

        [OperationContract(IsOneWay = true)]
        void StageRotationCalibrationChanged(double angle);
    }
}
