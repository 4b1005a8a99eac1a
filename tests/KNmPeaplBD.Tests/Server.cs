namespace KNmPeaplBD.Tests
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceModel;
    using KNmPeaplBD.Stubs;
    using Xunit;

    /// <summary>
    /// Hosts the stand-in server in-process on a free loopback port for every test of the collection.
    /// </summary>
    public class Server : IDisposable
    {
        public readonly string Port;
        ServiceHost host;

        public Server()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            host = KNmPeaplWCF.Open(int.Parse(Port));
        }

        /// <summary>
        /// Closes the host and opens it again on the same port, so that every open session is lost.
        /// </summary>
        public void Restart()
        {
            host.Close();
            host = KNmPeaplWCF.Open(int.Parse(Port));
        }

        /// <summary>
        /// A KNmPeapl joined as a caller joins it: Set_Appserver, then ProgramLogin.
        /// </summary>
        public KNmPeapl Connect(string user = "usuario")
        {
            KNmPeapl peapl = new KNmPeapl();
            peapl.Set_Appserver("localhost", Port);
            object data;
            string error;
            Assert.Equal(0, peapl.ProgramLogin(new object[] { user, "clave" }, out data, out error));
            return peapl;
        }

        public void Dispose()
        {
            host.Abort();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<Server>
    {
    }
}
