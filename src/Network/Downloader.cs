/*
 * Downloads a URL through a supplied HttpClient and returns the body as a stream with the file
 * name and content type from the response headers. The call returns once headers arrive, so the
 * body is read from the network as the caller consumes the stream, and a non-success status throws
 * before any stream is produced.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace net.xBei.Network;

public class Downloader
{
    /// <summary>
    /// For attachment; filename="report.pdf" group 1 captures report.pdf: an optional quote is
    /// skipped and capture stops at the next quote or semicolon.
    /// </summary>
    private readonly Regex FILENAME_REG = new Regex("filename=\"?([^\";]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly HttpClient _client;
    public Downloader(HttpClient client)
    {
        _client = client;
    }

    public async Task<FileData> DownloadStreamAsync(string urlToDownload, CancellationToken? cancellationToken=default)
    {
        string? fileName=null;
        string? contentType=null;
        var res = await _client.GetAsync(urlToDownload, HttpCompletionOption.ResponseHeadersRead);
        res.EnsureSuccessStatusCode();
        var headers = res.Content.Headers;
        if (headers.TryGetValues("Content-Type",out var valuesContentType)){
            // Keeps the first raw value with its parameters, such as text/html; charset=utf-8.
            contentType= valuesContentType.FirstOrDefault();
        }
        if (headers.TryGetValues("Content-Disposition", out var values))
        {
            var value = values.Where(v => v.Contains("filename=", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(value) && FILENAME_REG.IsMatch(value))
            {
                var m = FILENAME_REG.Match(value);
                fileName = m.Groups[1].Value;
            }
        }
        var stream= cancellationToken!=null? await res.Content.ReadAsStreamAsync(cancellationToken.Value): await res.Content.ReadAsStreamAsync();

        return new FileData { Data=stream, FileName=fileName, ContentType= contentType };
    }

    public struct FileData
    {
        public Stream? Data { get; set; }
        public string? FileName { get; set; }

        public string? ContentType { get; set; }
    }
}
