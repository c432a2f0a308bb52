using Microsoft.AspNetCore.Mvc;
using net.xBei.WebApi.Models.Response;

namespace Example.Controllers;

[ApiController]
[Route("files")]
public class FilesController : ControllerBase
{
    /// <summary>
    /// Sends a temporary copy of a shipped file; FileResponse deletes the copy once it is sent.
    /// </summary>
    [HttpGet("{name}")]
    public IActionResult Get(string name)
    {
        var source = Path.Combine(AppContext.BaseDirectory, "files", name);
        if (!System.IO.File.Exists(source))
        {
            return NotFound();
        }
        var tmp = Path.GetTempFileName();
        System.IO.File.Copy(source, tmp, true);
        return new FileResponse(tmp, "text/plain", name);
    }
}
