/*
 * Update server operations that the package provider relies on: fetching package info for a
 * product, and downloading a package URL to a file.
 */
using System.Threading;
using System.Threading.Tasks;
using Melnotro.Adoption.Dto;

namespace Melnotro.Adoption.Update
{
    internal interface IAdoptionUpdateService
    {
        Task<GetAdoptionPackageInfoResponseDto> GetAdoptionPackageInfo(GetAdoptionPackageInfoRequestDto request, CancellationToken cancellationToken);
        Task DownloadPackage(string url, string filePath, CancellationToken cancellationToken);
    }
}
