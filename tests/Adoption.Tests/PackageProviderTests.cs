/*
 * Checks the package provider against a fake update service that serves a zip of one runtime.dll,
 * built in the test folder, and counts downloads. The provider is expected to unpack into storage
 * under a version-and-hash folder with a manifest and to delete other folders there. It must reuse
 * an intact folder without downloading and download again when a file changed. It must return null
 * when the downloaded zip doesn't match the announced hash, or when the version would place the
 * folder outside storage.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Melnotro.Adoption.Dto;
using Melnotro.Adoption.Update;
using Melnotro.Infrastructure.Extensions;
using Xunit;

namespace Adoption.Tests
{
    public class PackageProviderTests
    {
        /// <summary>
        /// Gives the lowercase hex of the file's SHA-256, the same form TestUpdateService
        /// announces, so tests compare plain strings.
        /// </summary>
        internal static string Sha256(string file)
        {
            using (var sha256 = SHA256.Create())
                return sha256.ComputeHash(File.ReadAllBytes(file)).ToHexString();
        }

        /// <summary>
        /// Response is one mutable object returned by every GetAdoptionPackageInfo call, so a test
        /// can edit its fields between calls. Its Hash is taken from the zip that DownloadPackage
        /// copies unchanged, so downloads match until Hash is edited.
        /// </summary>
        private class TestUpdateService : IAdoptionUpdateService
        {
            public TestUpdateService(string folder)
            {
                Directory.CreateDirectory(Path.Combine(folder, "content"));
                File.WriteAllText(Path.Combine(folder, "content", "runtime.dll"), "runtime");
                this.ZipFile = Path.Combine(folder, "package.zip");
                System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(folder, "content"), this.ZipFile);
                this.Response = new GetAdoptionPackageInfoResponseDto { Version = "1.0.0", Hash = Sha256(this.ZipFile), DownloadUrl = "package", EntryAssembly = "runtime" };
            }

            public string ZipFile { get; }
            public GetAdoptionPackageInfoResponseDto Response { get; }
            public int Downloads { get; private set; }

            public Task<GetAdoptionPackageInfoResponseDto> GetAdoptionPackageInfo(GetAdoptionPackageInfoRequestDto request, CancellationToken cancellationToken) =>
                Task.FromResult(this.Response);

            public Task DownloadPackage(string url, string filePath, CancellationToken cancellationToken)
            {
                // Counts calls and ignores the url and token; overwrite is on, so repeated
                // downloads to one path don't throw.
                this.Downloads++;
                File.Copy(this.ZipFile, filePath, true);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task UnpacksWithManifestReusesCacheAndCleansUpOthers()
        {
            using (var sandbox = new Sandbox())
            {
                var service = new TestUpdateService(sandbox.Folder);
                var storage = Path.Combine(sandbox.Folder, "storage");
                // An unrelated older package folder that the first call is expected to remove.
                Directory.CreateDirectory(Path.Combine(storage, "0.9.0-deadbeef"));
                var provider = new AdoptionPackageProvider("DxpHost", "1.0.0", storage, service);

                var package = await provider.GetPackageToUse(CancellationToken.None);
                // The folder name is the version, a dash and the first eight hash characters, so a
                // hash starting 3fa91c07 gives 1.0.0-3fa91c07.
                Assert.Equal(Path.Combine(storage, "1.0.0-" + service.Response.Hash.Substring(0, 8)), package.PackagePath);
                Assert.Equal("runtime", File.ReadAllText(Path.Combine(package.PackagePath, "runtime.dll")));
                Assert.Contains("runtime.dll", File.ReadAllText(Path.Combine(package.PackagePath, "package_manifest.xml")));
                Assert.False(Directory.Exists(Path.Combine(storage, "0.9.0-deadbeef")));

                // A second call must reuse the intact folder: the same path and still a single
                // download.
                var cached = await provider.GetPackageToUse(CancellationToken.None);
                Assert.Equal(package.PackagePath, cached.PackagePath);
                Assert.Equal(1, service.Downloads);

                // After a file in the unpacked folder changes, the provider must download again
                // and restore the original content.
                File.WriteAllText(Path.Combine(package.PackagePath, "runtime.dll"), "tampered");
                await provider.GetPackageToUse(CancellationToken.None);
                Assert.Equal(2, service.Downloads);
                Assert.Equal("runtime", File.ReadAllText(Path.Combine(package.PackagePath, "runtime.dll")));
            }
        }

        [Fact]
        public async Task WrongHashOrPackageLocationGivesNull()
        {
            using (var sandbox = new Sandbox())
            {
                var service = new TestUpdateService(sandbox.Folder);
                var storage = Path.Combine(sandbox.Folder, "storage");
                var provider = new AdoptionPackageProvider("DxpHost", "1.0.0", storage, service);

                // Sixty-four zeros has the length of a SHA-256 hex string but can't match the zip,
                // and no 1.0.0-00000000 folder may be left behind.
                service.Response.Hash = new string('0', 64);
                Assert.Null(await provider.GetPackageToUse(CancellationToken.None));
                Assert.False(Directory.Exists(Path.Combine(storage, "1.0.0-00000000")));

                service.Response.Version = "../1.0.0";
                Assert.Null(await provider.GetPackageToUse(CancellationToken.None));
                // The count stays at the one download made by the bad-hash call, so the climbing
                // version must be refused before any download.
                Assert.Equal(1, service.Downloads);
            }
        }
    }
}
