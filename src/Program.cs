using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;

namespace Minonex.Services.Coldfusion.Backend
{
    /// <summary>
    /// Registers the service and channel that the program's config file names, then serves until the
    /// process is ended.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);

            WellKnownServiceTypeEntry service = RemotingConfiguration.GetRegisteredWellKnownServiceTypes()[0];
            IChannelReceiver channel = (IChannelReceiver)ChannelServices.RegisteredChannels[0];
            Console.WriteLine("Listening on {0}", channel.GetUrlsForUri(service.ObjectUri)[0]);

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
