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

        /// <summary>
        /// Downloads the resource at <paramref name="uri"/> into the file <paramref name="filepath"/>
        /// (replacing it), reporting the bytes written so far and the total (-1 when the server does
        /// not say) to <paramref name="progress"/>. A canceled or failed download throws and deletes
        /// the part it wrote; cancelling throws <see cref="TaskCanceledException"/>.
        /// </summary>
        public static async Task DownloadFileAsync(Uri uri, string filepath, CancellationToken cancellationToken = default,
            IProgress<(long downloaded, long total)>? progress = null)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            if (filepath == null)
                throw new ArgumentNullException(nameof(filepath));

            var created = false;
            try
            {
                long total = -1;
                Stream source;
                if (uri.IsFile)
                {
                    source = File.OpenRead(uri.LocalPath);
                    total = source.Length;
                }
                else
                {
                    var response = await s_downloadClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    total = response.Content.Headers.ContentLength ?? -1;
                    source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                }

                using (source)
                using (var destination = File.Create(filepath))
                {
                    created = true;
                    var buffer = new byte[81920];
                    long downloaded = 0;
                    progress?.Report((downloaded, total));
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        downloaded += read;
                        progress?.Report((downloaded, total));
                    }
                }
            }
            catch (Exception e)
            {
                if (created)
                    File.Delete(filepath);
                if (e is OperationCanceledException && e is not TaskCanceledException)
                    throw new TaskCanceledException(e.Message, e, cancellationToken);
                throw;
            }
        }
    }
}
