/*
 * Reads the portal connection from the host's "Portal" options, Connection section. Missing keys
 * give empty strings, so a signed-out host yields an invalid ConnectionInfo rather than null
 * parts.
 */
using DXP;

namespace Melnotro.Adoption.DxpIntegration
{
    internal class ConnectionInfoProvider
    {
        private readonly IClient client;

        public ConnectionInfoProvider(IClient client)
        {
            this.client = client;
        }

        public ConnectionInfo GetConnectionInfo()
        {
            var reader = this.client.GetOptionsManager().GetOptionsReader("Portal");
            return new ConnectionInfo(reader.ReadString("Connection", "ServerUrl", string.Empty),
                                      reader.ReadString("Connection", "SessionId", string.Empty));
        }
    }
}
