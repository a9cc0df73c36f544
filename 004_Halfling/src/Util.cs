using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Halfling
{
    /// <summary>
    /// Odds and ends used across the engine and the programs built on it.
    /// </summary>
    public static partial class Util
    {
        private static readonly HttpClient s_httpClient = new HttpClient();

        /// <summary>
        /// Reads the text at <paramref name="url"/>: a file:// URL or a plain path is read from disk, anything
        /// else is fetched with an HTTP GET.
        /// </summary>
        public static async Task<string> DownloadStringAsync(string url)
        {
            if(url == null)
                throw new ArgumentNullException(nameof(url));
            if(!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
                return await File.ReadAllTextAsync(uri?.LocalPath ?? url);
            return await s_httpClient.GetStringAsync(uri);
        }
    }
}
