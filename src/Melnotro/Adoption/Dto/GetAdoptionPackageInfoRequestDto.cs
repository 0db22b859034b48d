/*
 * Body of the signed package-info request: product name and version.
 */
namespace Melnotro.Adoption.Dto
{
    internal class GetAdoptionPackageInfoRequestDto
    {
        public string Product { get; set; }
        public string Version { get; set; }
    }
}
