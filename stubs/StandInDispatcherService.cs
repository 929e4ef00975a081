// Stand-in for the dispatcher service, a server that starts service processes on request and
// can't be had here. It opens each requested tile acquisition service in this process, as a
// stand-in service on a fresh localhost address, and returns that address.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Rendario.Applications.Perseus.DispatcherServiceClient;
using Rendario.TileAcquisition.ServiceClient;

namespace StandIns
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StandInDispatcherService : IDispatcherService
    {
        /// <summary>
        /// Hosts of the services started, in order.
        /// </summary>
        public readonly List<ServiceHost> ServiceHosts = new List<ServiceHost>();

        public string CreateRendarioService(RendarioService service, string cmdArguments)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            string address = string.Format("net.tcp://localhost:{0}/TileAcquisitionService", port);

            StandInTileAcquisitionService instance = new StandInTileAcquisitionService();
            ServiceHost host = new ServiceHost(instance);
            host.AddServiceEndpoint(typeof(ITileAcquisitionService), new NetTcpBinding(SecurityMode.None), address);
            instance.Host = host;
            host.Open();
            lock (this.ServiceHosts)
            {
                this.ServiceHosts.Add(host);
            }
            return address;
        }
    }
}
