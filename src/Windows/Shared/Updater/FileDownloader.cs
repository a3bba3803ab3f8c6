using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Windows.Shared.Updater
{
    /// <summary>
    /// Downloads a URL into the folder in the background, under the file name of the URL's path,
    /// and reports the file path or the error.
    /// </summary>
    public class FileDownloader
    {
        private readonly string _folder;

        public event Action<string> OnDownloadCompleted;
        public event Action<Exception> OnDownloadErrored;

        public FileDownloader(string folder)
        {
            _folder = folder;
        }

        public void Download(string url)
        {
            Task.Run(async () =>
            {
                string filePath;
                try
                {
                    filePath = Path.Combine(_folder, Path.GetFileName(new Uri(url).LocalPath));
                    using var http = new HttpClient();
                    await File.WriteAllBytesAsync(filePath, await http.GetByteArrayAsync(url));
                }
                catch (Exception e)
                {
                    OnDownloadErrored?.Invoke(e);
                    return;
                }

                OnDownloadCompleted?.Invoke(filePath);
            });
        }
    }
}
