/*
 * Abstraction over refreshing the loaded runtime for a connection.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melnotro.Adoption
{
    internal interface IAdoptionRuntimeManager
    {
        Task RefreshRuntime(ConnectionInfo newConnectionInfo, CancellationToken cancellationToken);
    }
}
