using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Halfling
{
    public static partial class Util
    {
        private static readonly HttpClient s_downloadClient = new HttpClient();

        /// <summary>
        /// Opens the file or folder with the program the system associates with it (a folder opens
        /// in the file browser).
        /// </summary>
        public static void ShellExecute(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            using (Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }))
            {
            }
        }

        /// <summary>
        /// Opens the resource at <paramref name="url"/> for reading: an http(s) download, or a file
        /// for a file:// URL or a plain path. The caller disposes the stream.
        /// </summary>
        public static Task<Stream> DownloadFileAsync(string url, CancellationToken cancellationToken = default)
        {
            if (url == null)
                throw new ArgumentNullException(nameof(url));

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                uri = new Uri(Path.GetFullPath(url));
            return DownloadFileAsync(uri, cancellationToken);
        }

        /// <summary>
        /// <see cref="DownloadFileAsync(string, CancellationToken)"/> for a URI. An http error status
        /// throws <see cref="HttpRequestException"/>.
        /// </summary>
        public static async Task<Stream> DownloadFileAsync(Uri uri, CancellationToken cancellationToken = default)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            if (uri.IsFile)
                return File.OpenRead(uri.LocalPath);

            var response = await s_downloadClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies the resource at <paramref name="url"/> into <paramref name="destination"/>, at its
        /// current position.
        /// </summary>
        public static async Task DownloadFileAsync(string url, Stream destination, CancellationToken cancellationToken = default)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            using (var source = await DownloadFileAsync(url, cancellationToken).ConfigureAwait(false))
            {
                await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
