/*
 * Sends files as download attachments. The static Create overloads wrap a path, byte array or
 * stream in framework file results with range requests enabled. An instance instead writes a file
 * from disk itself and then deletes it, which suits temporary files made for one request.
 */
using Microsoft.AspNetCore.Mvc;
using System.Web;
using net.xBei.Helper;

namespace net.xBei.WebApi.Models.Response;

public class FileResponse: IActionResult
{
    private readonly string file;

    public string FileName { get; }
    public string ContentType { get; }

    public FileResponse(string @file, string contentType, string fileName)
    {
        this.file = @file;
        ContentType = contentType;
        FileName = fileName;
    }

    /// <summary>
    /// The name is given as it is; the framework encodes it for the Content-Disposition header.
    /// </summary>
    public static IActionResult Create(string @file, string contentType, string fileName)
    {
        return new FileStreamResult(System.IO.File.OpenRead(@file), contentType)
        {
            FileDownloadName = fileName,
            EnableRangeProcessing = true
        };
    }

    public static IActionResult Create(byte[] buffer, string contentType, string fileName)
    {
        return new FileContentResult(buffer, contentType)
        {
            FileDownloadName = fileName,
            EnableRangeProcessing = true
        };
    }

    public static IActionResult Create(Stream stream, string contentType, string fileName)
    {
        return new FileStreamResult(stream, contentType)
        {
            FileDownloadName = fileName,
            EnableRangeProcessing = true
        };
    }

    public async Task ExecuteResultAsync(ActionContext context)
    {
        context.HttpContext.Response.StatusCode = StatusCodes.Status200OK;
        context.HttpContext.Response.ContentType = ContentType;
        // filename carries the URL-encoded name and filename* the percent-encoded UTF-8 form, so
        // "a b.txt" becomes filename="a+b.txt" and filename*=UTF-8''a%20b.txt.
        context.HttpContext.Response.Headers.Append("Content-Disposition", $"attachment; filename=\"{HttpUtility.UrlEncode(FileName)}\"; filename*=UTF-8''{Uri.EscapeDataString(FileName)}");
        using FileStream stream = System.IO.File.OpenRead(file);
        await stream.CopyToAsync(context.HttpContext.Response.Body);
        
        // Deletion runs in the background and retries every 100 ms until IOHelper.DeleteFile
        // returns true, because the using-declared stream stays open until this method returns.
        TaskRun(async tmpFile =>
        {
            while (!IOHelper.DeleteFile(tmpFile))
            {
                await Task.Delay(100);
            }
        }, file);
    }
    
    private static void TaskRun(Func<string, Task> action, string tmpFile)
    {
        // Fire-and-forget: the response does not wait for the deletion.
        _ = Task.Run(async () => await action(tmpFile));
    }
}
