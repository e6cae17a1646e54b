/*
 * The Windows Shell and GDI calls that ShellConverter makes: SHGetFileInfo for a file's display
 * and type names, and the shell-item image factory (COM) with DeleteObject for thumbnails.
 */
using System.Runtime.InteropServices;

namespace BigConvWorker.Converters;

/// <summary>
/// Holds only interop declarations and two interface identifiers, with no logic of its own, so
/// callers own every handle and pointer these calls return: a bitmap from GetImage is freed with
/// DeleteObject, and the raw pointer from SHCreateItemFromParsingName stays with the caller.
/// </summary>
internal static class ShellNative
{
    public static readonly Guid IID_IShellItem = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");
    /// <summary>
    /// Same value as the Guid attribute on IShellItemImageFactory below, so it can be passed as
    /// riid to SHCreateItemFromParsingName to get that interface directly.
    /// </summary>
    public static readonly Guid IID_IShellItemImageFactory = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    /// <summary>
    /// With Unicode, the string fields marshal as fixed UTF-16 buffers, so cbFileInfo must be the
    /// marshalled size of this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE { public int cx; public int cy; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so a negative result must be
        /// checked before phbm is used.
        /// </summary>
        [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    [DllImport("shell32", CharSet = CharSet.Unicode)]
    public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    /// <summary>
    /// The HRESULT comes back as a plain int; ppv is meaningful only when it is not negative.
    /// </summary>
    [DllImport("shell32", CharSet = CharSet.Unicode, PreserveSig = true)]
    public static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc, ref Guid riid, out IntPtr ppv);

    [DllImport("gdi32")]
    public static extern bool DeleteObject(IntPtr hObject);
}
