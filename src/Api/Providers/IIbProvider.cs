/*
 * Declares a provider that also raises property-change notifications and exposes a host, port,
 * client id and its IIbClient.
 */
using System.ComponentModel;
using Neo.Api.Providers;
using NeoTwsApi;

namespace Neo.Plugin.Ib.Api.Providers
{
    public interface IIbProvider : IProvider,INotifyPropertyChanged
    {
        string HostIp { get; }
        int Port { get; }
        int ClientId { get; }
        IIbClient IbClient { get; }
    }
}
