using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens the channel of contract T to the application server at net.tcp://servidor:puerto/T.
    /// NetTcpBinding gives the session that the contract requires; no transport security is used.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress direccion = new EndpointAddress(string.Format("net.tcp://{0}:{1}/{2}", servidor, puerto, typeof(T).Name));
            Channel = new ChannelFactory<T>(binding, direccion).CreateChannel();
        }
    }
}
