/*
 * Asks Windows, through secur32's GetUserNameEx, for the current user's display name and returns
 * null when the call reports failure.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Ixletec.Core;

[SupportedOSPlatform("windows")]
internal static class WindowsUser
{
    // NameDisplay from secext.h: the user's display name as Windows records it.
    private const int NameDisplay = 3;

    [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);

    public static string? DisplayName()
    {
        uint size = 256;
        var buffer = new StringBuilder((int)size);
        // Any false return, such as a name longer than the 256-character buffer, yields null, with
        // no retry using the updated size.
        return GetUserNameEx(NameDisplay, buffer, ref size)
            ? buffer.ToString()
            : null;
    }
}
