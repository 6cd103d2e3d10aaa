using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using MzapService.API;
using MzapService.APIServiceDuplex;
using Un4seen.Bass;

namespace MzapService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            foreach (ServiceHost host in Start(new MzapAPIService()))
            {
                Console.WriteLine($"{DateTime.Now} MzapService listening at {host.BaseAddresses[0]}");
            }
            Thread.Sleep(Timeout.Infinite);     // Until Ctrl+C or a signal.
        }

        // Init BASS and open the service hosts at Settings' addresses.
        public static List<ServiceHost> Start(MzapAPIService service)
        {
            // The "no sound" device: the streams are decoded into the zones' mixers, which the ASIO devices play.
            Bass.BASS_Init(0, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
            WebServiceHost restHost = new WebServiceHost(service, new Uri(Settings.getInstance().RestAddress));
            restHost.Open();
            ServiceHost statusHost = new ServiceHost(typeof(Status), new Uri(Settings.getInstance().StatusAddress));
            statusHost.AddServiceEndpoint(typeof(IStatus), new NetTcpBinding(SecurityMode.None), "");
            statusHost.Open();
            return new List<ServiceHost> { restHost, statusHost };
        }
    }
}
