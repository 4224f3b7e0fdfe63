using System.ServiceModel;

namespace KactusDiscovery
{
    /* Crea el canal WCF hacia el servicio del servidor de aplicaciones Kactus.
       valueA es el servidor (host:puerto) y valueB el nombre del servicio. */
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            // No transport security. Both ends of a net.tcp endpoint must use the same security
            // mode or the connection fails.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress("net.tcp://" + valueA + "/" + valueB);
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
