/*
 * Decides which adoption package folder to run and keeps the local package store in order. It asks
 * the update service for the current package and reuses a matching folder under the storage path
 * if its manifest still verifies. Otherwise it downloads the archive, checks its SHA-256 against
 * the server hash, extracts it and writes a JSON manifest of per-file SHA-1 hashes. The chosen
 * folder stays locked by a named mutex held in a process-wide table, and CleanupStorage then tries
 * to delete every folder whose mutex no process holds. Any failure along the way makes
 * GetPackageToUse return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Melnotro.Adoption.Dto;
using Melnotro.Infrastructure.Extensions;
using Newtonsoft.Json;

namespace Melnotro.Adoption.Update
{
    internal class AdoptionPackageProvider : IAdoptionPackageProvider
    {
        private const string packageManifestFileName = "package_manifest.xml";
        /// <summary>
        /// Process-wide map from package folder to the owned named mutex that marks it in use,
        /// guarded by locking the dictionary itself. Entries stay until UnlockPackage removes them,
        /// so a package returned once remains protected from cleanup.
        /// </summary>
        private static readonly Dictionary<string, Mutex> lockedPackages = new Dictionary<string, Mutex>();
        private readonly string productName;
        private readonly string productVersion;
        private readonly string storagePath;
        private readonly IAdoptionUpdateService adoptionUpdateService;

        public AdoptionPackageProvider(string productName, string productVersion, string storagePath, IAdoptionUpdateService adoptionUpdateService)
        {
            this.productName = productName;
            this.productVersion = productVersion;
            this.storagePath = storagePath;
            this.adoptionUpdateService = adoptionUpdateService;
        }

        public async Task<AdoptionPackageDesc> GetPackageToUse(CancellationToken cancellationToken)
        {
            try
            {
                // Cleanup runs only after the returned package has been locked, so it skips that
                // folder.
                var packageDesc = await this.GetActualPackage(cancellationToken);
                this.CleanupStorage();
                return packageDesc;
            }
            catch
            {
                // Network, hashing, extraction and path errors all end here as null, which the
                // runtime manager treats as having no package.
                return null;
            }
        }

        private void UnlockPackage(AdoptionPackageDesc package)
        {
            UnlockPackage(package.PackagePath);
        }

        private List<AdoptionPackageDesc> CollectExistingPackages()
        {
            var result = new List<AdoptionPackageDesc>();
            var outdatedFolders = new List<string>();

            foreach (var folder in Directory.EnumerateDirectories(this.storagePath))
            {
                var package = this.ValidatePackage(folder);
                if (package != null)
                    result.Add(package);
                else
                    outdatedFolders.Add(folder);
            }

            foreach (var outdatedFolder in outdatedFolders)
            {
                try
                {
                    Directory.Delete(outdatedFolder, true);
                }
                catch
                {
                }
            }

            result.Sort((x, y) => -Comparer<Version>.Default.Compare(x.Version, y.Version));

            return result;
        }

        /// <summary>
        /// Returns a descriptor only when the manifest parses and each listed file exists with a
        /// matching SHA-1. Files not listed are not checked, and the package hash is taken from the
        /// manifest rather than recomputed. Any exception, such as a null Files array or an
        /// unparsable version, yields null.
        /// </summary>
        private AdoptionPackageDesc ValidatePackage(string packagePath)
        {
            try
            {
                var manifestFileName = Path.Combine(packagePath, packageManifestFileName);
                if (!File.Exists(manifestFileName))
                    return null;

                var manifest = JsonConvert.DeserializeObject<PackageManifest>(File.ReadAllText(manifestFileName));
                if (manifest == null)
                    return null;

                bool isValid = true;
                using (var hashAlgo = SHA1.Create())
                foreach (var file in manifest.Files)
                {
                    var filePath = Path.Combine(packagePath, file.Path);
                    if (!File.Exists(filePath))
                    {
                        isValid = false;
                        break;
                    }

                    using (var fs = File.OpenRead(filePath))
                    {
                        if (hashAlgo.ComputeHash(fs).ToHexString() != file.Hash)
                        {
                            isValid = false;
                            break;
                        }
                    }
                }

                if (!isValid)
                    return null;

                return new AdoptionPackageDesc
                {
                    PackagePath = packagePath,
                    Version = new Version(manifest.Version),
                    Hash = manifest.Hash,
                    EntryAssembly = manifest.EntryAssembly
                };
            }
            catch
            {
                return null;
            }
        }

        private async Task<AdoptionPackageDesc> GetActualPackage(CancellationToken cancellationToken)
        {
            var request = new GetAdoptionPackageInfoRequestDto { Product = this.productName, Version = this.productVersion };
            var adoptionPackageResponse = await this.adoptionUpdateService.GetAdoptionPackageInfo(request, cancellationToken);
            // A null answer returns before any folder is locked.
            if (adoptionPackageResponse == null)
                return null;

            cancellationToken.ThrowIfCancellationRequested();

            AdoptionPackageDesc result = null;
            var packagePath = this.GetPackagePath(adoptionPackageResponse);

            // Locked before the folder is inspected or rewritten, so a CleanupStorage run in
            // another process skips it meanwhile.
            LockPackage(packagePath);

            try
            {
                try
                {
                    var package = this.ValidatePackage(packagePath);
                    // The cached folder is reused only if its version, normalized by
                    // Version.ToString, equals the server's string. For example, '1.2.3' matches,
                    // but '01.2.3' parses to 1.2.3 and forces a fresh download.
                    if (package != null && package.Version.ToString() == adoptionPackageResponse.Version && package.Hash == adoptionPackageResponse.Hash)
                        result = package;
                }
                catch
                {
                }

                // Deleting first also removes any half-extracted folder left by an earlier failed
                // attempt, which ExtractToDirectory would otherwise refuse to overwrite.
                if (result == null)
                {
                    // Clean up any old version of this package
                    if (Directory.Exists(packagePath))
                        Directory.Delete(packagePath, true);

                    var tempFileName = Path.GetTempFileName();
                    try
                    {
                        await this.adoptionUpdateService.DownloadPackage(adoptionPackageResponse.DownloadUrl, tempFileName, cancellationToken);

                        using (var fs = File.OpenRead(tempFileName))
                        using (var hashAlgo = SHA256.Create())
                        {
                            // The server hash is compared as a string with the hex of the
                            // archive's SHA-256, so both must use the same letter case.
                            if (hashAlgo.ComputeHash(fs).ToHexString() != adoptionPackageResponse.Hash)
                                throw new Exception("Adoption package is corrupted or invalid");
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        ZipFile.ExtractToDirectory(tempFileName, packagePath);

                        // Create a package manifest
                        var manifestFileName = Path.Combine(packagePath, packageManifestFileName);
                        var extractedFiles = new List<FileManifest>();
                        using (var hasher = SHA1.Create())
                        {
                            foreach (var extractedFileName in Directory.GetFiles(packagePath, "*.*", SearchOption.AllDirectories))
                            {
                                using (var fs = File.OpenRead(extractedFileName))
                                {
                                    var hash = hasher.ComputeHash(fs);
                                    // Stores paths relative to the package folder by dropping the
                                    // folder and one separator. With folder 'P', 'P\lib\a.dll'
                                    // becomes 'lib\a.dll'.
                                    extractedFiles.Add(new FileManifest { Path = extractedFileName.Substring(packagePath.Length + 1), Hash = hash.ToHexString() });
                                }
                            }
                        }

                        var manifest = new PackageManifest
                        {
                            Version = adoptionPackageResponse.Version,
                            Hash = adoptionPackageResponse.Hash,
                            EntryAssembly = adoptionPackageResponse.EntryAssembly,
                            Files = extractedFiles.ToArray()
                        };

                        // Written after the file list is built, so the manifest never lists
                        // itself.
                        File.WriteAllText(manifestFileName, JsonConvert.SerializeObject(manifest));

                        result = new AdoptionPackageDesc
                        {
                            PackagePath = packagePath,
                            Version = new Version(manifest.Version),
                            Hash = manifest.Hash,
                            EntryAssembly = manifest.EntryAssembly,
                        };
                    }
                    finally
                    {
                        // The temp archive is removed whether the download, hash check and
                        // extraction succeeded or threw.
                        File.Delete(tempFileName);
                    }
                }
            }
            finally
            {
                // On success the lock is kept so the folder survives cleanup while in use. On
                // failure it is released.
                if (result == null)
                    UnlockPackage(packagePath);
            }

            return result;
        }

        private void CleanupStorage()
        {
            foreach (var folder in Directory.EnumerateDirectories(this.storagePath))
            {
                try
                {
                    // A folder is skipped only if some process holds its mutex. Deletion errors,
                    // such as files in use, are ignored.
                    if (!IsPackageLocked(folder))
                        Directory.Delete(folder, true);
                }
                catch
                {
                }
            }
        }

        private string GetPackagePath(GetAdoptionPackageInfoResponseDto packageInfoResponseDto)
        {
            var packagePath = Path.Combine(this.storagePath, packageInfoResponseDto.Version + "-" + packageInfoResponseDto.Hash.Substring(0, 8));

            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var fullStoragePath = Path.GetFullPath(this.storagePath).TrimEnd(separators);
            var parentPath = Path.GetDirectoryName(Path.GetFullPath(packagePath))?.TrimEnd(separators);
            // The resolved folder must sit directly inside the storage folder. A version
            // containing '..' or a separator would place it elsewhere, so such a location is
            // rejected.
            if (!string.Equals(parentPath, fullStoragePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Adoption package location is invalid");

            return packagePath;
        }

        private static void LockPackage(string packagePath)
        {
            lock (lockedPackages)
            {
                // Only the first lock for a path creates the mutex, requesting initial ownership.
                // Later calls in this process do nothing, so the table holds one mutex per folder.
                if (!lockedPackages.ContainsKey(packagePath))
                    lockedPackages[packagePath] = new Mutex(/*initiallyOwned =*/true, GetPackageMutexName(packagePath));
            }
        }

        private static void UnlockPackage(string packagePath)
        {
            lock (lockedPackages)
            {
                if (lockedPackages.TryGetValue(packagePath, out var mutex))
                {
                    // The entry is removed from the table before release, and the handle is
                    // disposed after ReleaseMutex, so the name disappears once no other process
                    // holds it.
                    lockedPackages.Remove(packagePath);
                    using (mutex)
                        mutex.ReleaseMutex();
                }
            }
        }

        private static bool IsPackageLocked(string packagePath)
        {
            // Any open handle to the named mutex, in any process, counts as locked. The probe
            // handle is closed at once.
            if (!Mutex.TryOpenExisting(GetPackageMutexName(packagePath), out var mutex))
                return false;
            mutex.Dispose();
            return true;
        }

        /// <summary>
        /// Backslashes are replaced because Windows kernel object names reserve them for namespace
        /// prefixes. For example, 'C:\a\b' becomes 'AdoptionPackage:C::a:b'.
        /// </summary>
        private static string GetPackageMutexName(string packagePath) => "AdoptionPackage:" + packagePath.Replace('\\', ':');

        /// <summary>
        /// Shape of the JSON manifest stored in each package folder.
        /// </summary>
        private class PackageManifest
        {
            public string Version { get; set; }
            public string Hash { get; set; }
            public string EntryAssembly { get; set; }
            public FileManifest[] Files { get; set; }
        }

        private class FileManifest
        {
            public string Path { get; set; }
            public string Hash { get; set; }
        }
    }
}
