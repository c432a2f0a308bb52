/*
 * Tests Downloader against a fake HTTP handler and FileResponse against an in-memory HttpContext.
 * Answer replies to every request with a text/plain "body" and the given status, and lets each
 * test add headers to the content, so no network is used.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;
using net.xBei.Network;
using net.xBei.WebApi.Models.Response;

namespace BackEnd.Tests;

public class NetworkAndResponseTests
{
    private class Answer(Action<HttpContent> headers, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var content = new StringContent("body", Encoding.UTF8, "text/plain");
            headers(content);
            return Task.FromResult(new HttpResponseMessage(status) { Content = content });
        }
    }

    /// <summary>
    /// Both the unquoted and the quoted filename form must give the bare name a.txt.
    /// </summary>
    [Theory]
    [InlineData("attachment; filename=a.txt; filename*=UTF-8''a.txt")]
    [InlineData("attachment; filename=\"a.txt\"; filename*=UTF-8''a.txt")]
    public async Task DownloaderReadsNameTypeAndBody(string disposition)
    {
        // TryAddWithoutValidation puts the raw header text on the content without validating it
        // first.
        var client = new HttpClient(new Answer(c => c.Headers.TryAddWithoutValidation("Content-Disposition", disposition)));
        var file = await new Downloader(client).DownloadStreamAsync("http://localhost/a");
        Assert.Equal("a.txt", file.FileName);
        // StartsWith allows for the charset parameter that StringContent adds to the media type.
        Assert.StartsWith("text/plain", file.ContentType);
        Assert.Equal("body", await new StreamReader(file.Data!).ReadToEndAsync());
    }

    [Fact]
    public async Task DownloaderWithoutDispositionHasNoName()
    {
        var file = await new Downloader(new HttpClient(new Answer(_ => { }))).DownloadStreamAsync("http://localhost/a");
        Assert.Null(file.FileName);
    }

    [Fact]
    public async Task DownloaderThrowsOnAnErrorStatus()
    {
        var client = new HttpClient(new Answer(_ => { }, HttpStatusCode.NotFound));
        // A 404 reply must surface as an HttpRequestException, not as an empty file.
        await Assert.ThrowsAsync<HttpRequestException>(() => new Downloader(client).DownloadStreamAsync("http://localhost/a"));
    }

    [Fact]
    public async Task FileResponseSendsAttachmentThenDeletesIt()
    {
        var tmp = Path.GetTempFileName();
        await File.WriteAllTextAsync(tmp, "content");
        var http = new DefaultHttpContext();
        // The default response body discards what is written, so a MemoryStream is put in its
        // place to read the bytes back.
        http.Response.Body = new MemoryStream();
        await new FileResponse(tmp, "text/plain", "a b.txt").ExecuteResultAsync(new ActionContext(http, new RouteData(), new ActionDescriptor()));
        Assert.Equal("content", Encoding.UTF8.GetString(((MemoryStream)http.Response.Body).ToArray()));
        var disposition = http.Response.Headers.ContentDisposition.ToString();
        Assert.StartsWith("attachment; filename=\"", disposition);
        // The space in the name is percent-encoded in the filename* parameter as a%20b.txt.
        Assert.EndsWith("filename*=UTF-8''a%20b.txt", disposition);
        // The test does not wait for the deletion to finish, so it polls until the temp file is
        // gone.
        await Poll.Until(() => !File.Exists(tmp));
    }

    [Fact]
    public void CreateNamesTheDownload()
    {
        var tmp = Path.GetTempFileName();
        // Create picks the result type from its argument: a path or a stream gives a
        // FileStreamResult, and bytes give a FileContentResult.
        var fromFile = (FileStreamResult)FileResponse.Create(tmp, "text/plain", "a b.txt");
        Assert.Equal("a b.txt", fromFile.FileDownloadName);
        // The opened stream is disposed before the temp file is deleted, since an open handle can
        // block the deletion.
        fromFile.FileStream.Dispose();
        Assert.Equal("a b.txt", ((FileContentResult)FileResponse.Create([1], "text/plain", "a b.txt")).FileDownloadName);
        Assert.Equal("a b.txt", ((FileStreamResult)FileResponse.Create(new MemoryStream(), "text/plain", "a b.txt")).FileDownloadName);
        File.Delete(tmp);
    }
}
