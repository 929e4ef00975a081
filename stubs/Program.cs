// Runs the stand-in dispatcher at the address of its App.config until the process is ended.
using System;
using System.ServiceModel;
using System.Threading;

namespace StandIns
{
    public static class Program
    {
        public static void Main()
        {
            ServiceHost host = new ServiceHost(new StandInDispatcherService());
            host.Open();
            Console.WriteLine("Stand-in dispatcher listening at {0}", host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
