using System.ServiceModel;

namespace Rendario.Applications.Perseus.DispatcherServiceClient
{
    /// <summary>
    /// The services that the dispatcher can start.
    /// </summary>
    public enum RendarioService
    {
        TileAcquisitionService
    }

    /// <summary>
    /// The dispatcher starts service processes on request.
    /// </summary>
    [ServiceContract]
    public interface IDispatcherService
    {
        /// <summary>
        /// Starts the service with the given command arguments and returns its endpoint address.
        /// </summary>
        [OperationContract]
        string CreateRendarioService(RendarioService service, string cmdArguments);
    }

    /// <summary>
    /// Client of the dispatcher service. The parameterless constructor takes the endpoint from
    /// the calling program's configuration.
    /// </summary>
    public class DispatcherServiceClient : ClientBase<IDispatcherService>, IDispatcherService
    {
        public DispatcherServiceClient()
        {
        }

        public string CreateRendarioService(RendarioService service, string cmdArguments)
        {
            return this.Channel.CreateRendarioService(service, cmdArguments);
        }
    }
}
