/*
 * Update server's JSON answer: package version, lowercase SHA-256 hex of the zip, download URL,
 * entry assembly.
 */
namespace Melnotro.Adoption.Dto
{
    internal class GetAdoptionPackageInfoResponseDto
    {
        public string Version { get; set; }
        public string Hash { get; set; }
        public string DownloadUrl { get; set; }
        public string EntryAssembly { get; set; }
    }
}
