/*
 * HTTP client for the update server, bound to one connection's server URL and session id. Requests
 * are JSON posts signed over their exact body bytes, with the signature sent as a hex header, and
 * responses are deserialized from JSON. Package downloads are plain GETs streamed to a file. Each
 * call creates and disposes its own HttpClient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melnotro.Adoption.Dto;
using Melnotro.Adoption.Security;
using Melnotro.Infrastructure.Extensions;
using Newtonsoft.Json;

namespace Melnotro.Adoption.Update
{
    internal class UpdateClient : IAdoptionUpdateService
    {
        private readonly ConnectionInfo connectionInfo;

        public UpdateClient(ConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
        }

        public async Task<GetAdoptionPackageInfoResponseDto> GetAdoptionPackageInfo(GetAdoptionPackageInfoRequestDto request, CancellationToken cancellationToken)
        {
            return await this.PostRequest<GetAdoptionPackageInfoRequestDto, GetAdoptionPackageInfoResponseDto>(
                "Update/GetPackageInfo", request, cancellationToken);
        }

        public async Task DownloadPackage(string url, string filePath, CancellationToken cancellationToken)
        {
            // GetStreamAsync takes no token, so cancellation only takes effect during the copy.
            using (var httpClient = this.CreateHttpClient())
            using (var packageStream = await httpClient.GetStreamAsync(url))
            using (var fs = File.Create(filePath))
                await packageStream.CopyToAsync(fs, 81920, cancellationToken);
        }

        private async Task<TResult> PostRequest<TRequest, TResult>(string relUrl, TRequest request, CancellationToken cancellationToken)
        {
            return JsonConvert.DeserializeObject<TResult>(await this.PostRequestCore(relUrl, request, cancellationToken));
        }

        private async Task<string> PostRequestCore<TRequest>(string relUrl, TRequest request, CancellationToken cancellationToken)
        {
            var postString = JsonConvert.SerializeObject(request);
            using (var httpClient = this.CreateHttpClient())
            using (var postContent = new StringContent(postString, Encoding.UTF8, "application/json"))
            {
                // The signature is computed from the bytes the content will actually send, so the
                // body and signature match.
                var signature = SecurityHelper.SignData(await postContent.ReadAsByteArrayAsync());
                postContent.Headers.Add("Signature", signature.ToHexString());

                using (var httpResponse = await httpClient.PostAsync(this.GetFullUrl(relUrl), postContent, cancellationToken))
                {
                    string responseString = null;
                    // The body is read before the status check so that a failure can report the
                    // server's own message.
                    if (httpResponse.Content != null)
                        responseString = await httpResponse.Content.ReadAsStringAsync();

                    if (!httpResponse.IsSuccessStatusCode)
                        throw new Exception(!string.IsNullOrEmpty(responseString) ? responseString : "Unknown server error");

                    return responseString;
                }
            }
        }

        private string GetFullUrl(string relUrl)
        {
            // Adds a slash only when one is missing. For example, 'srv/api' plus
            // 'Update/GetPackageInfo' gives 'srv/api/Update/GetPackageInfo', and a null URL yields
            // '/Update/GetPackageInfo'.
            string serverUrl = this.connectionInfo.ServerUrl ?? string.Empty;
            if (!serverUrl.EndsWith("/"))
                serverUrl += "/";
            return serverUrl + relUrl;
        }

        private HttpClient CreateHttpClient()
        {
            var client = new HttpClient();

            // Without a session id the request is sent with no Authorization header.
            if (!string.IsNullOrEmpty(this.connectionInfo.SessionId))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("AFSSessionID", this.connectionInfo.SessionId);

            return client;
        }
    }
}
