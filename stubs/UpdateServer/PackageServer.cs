// Stand-in for the update server: zips one package folder and tells the plug-in to use it.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Melnotro.Adoption.Dto;
using Melnotro.Adoption.Security;
using Melnotro.Infrastructure.Extensions;
using Newtonsoft.Json;

namespace UpdateServer
{
    public class PackageServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly string sessionId;
        private readonly byte[] package;
        private readonly GetAdoptionPackageInfoResponseDto packageInfo;

        public PackageServer(string prefix, string sessionId, string packageFolder, string version, string entryAssembly)
        {
            this.prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            this.sessionId = sessionId;
            var zipFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            ZipFile.CreateFromDirectory(packageFolder, zipFile);
            this.package = File.ReadAllBytes(zipFile);
            File.Delete(zipFile);
            using (var sha256 = SHA256.Create())
                this.packageInfo = new GetAdoptionPackageInfoResponseDto
                {
                    Version = version,
                    Hash = sha256.ComputeHash(this.package).ToHexString(),
                    DownloadUrl = this.prefix + "package.zip",
                    EntryAssembly = entryAssembly
                };
            this.listener.Prefixes.Add(this.prefix);
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => this.listener.Close();

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                try
                {
                    this.Answer(this.listener.GetContext());
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Substring(new Uri(this.prefix).AbsolutePath.Length);
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);

            var (status, answer) = (404, Encoding.UTF8.GetBytes("Not found"));
            if (request.Headers["Authorization"] != "AFSSessionID " + this.sessionId)
                (status, answer) = (401, Encoding.UTF8.GetBytes("Unknown session"));
            else if (path == "Update/GetPackageInfo" && request.HttpMethod == "POST")
                (status, answer) = request.Headers["Signature"] != SecurityHelper.SignData(body.ToArray()).ToHexString()
                    ? (403, Encoding.UTF8.GetBytes("Bad signature"))
                    : (200, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this.packageInfo)));
            else if (path == "package.zip")
                (status, answer) = (200, this.package);

            Console.WriteLine($"{request.HttpMethod} /{path} -> {status}");
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
