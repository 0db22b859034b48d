/*
 * Abstraction returning the package to run, or null when there is none.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melnotro.Adoption.Update
{
    internal interface IAdoptionPackageProvider
    {
        Task<AdoptionPackageDesc> GetPackageToUse(CancellationToken cancellationToken);
    }
}
