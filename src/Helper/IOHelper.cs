using System.IO;

namespace net.xBei.Helper;

public static class IOHelper
{
    /// <summary>
    /// True once the file is gone; false while it cannot be deleted yet (e.g. still open).
    /// </summary>
    public static bool DeleteFile(string path)
    {
        if (!File.Exists(path)) return true;
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        return true;
    }
}
