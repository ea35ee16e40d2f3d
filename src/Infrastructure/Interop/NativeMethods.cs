/*
 * Declares the Win32 functions, constants and structures that the program calls through P/Invoke.
 * These cover global hotkeys, the tray icon and its popup menu, window styles and placement, DPI
 * and monitor queries, icon bitmaps and named pipe checks. Constants carry their Win32 values
 * under C#-style names. The structs use sequential layout so that their fields match the native
 * memory order.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PerfectAudioshots.Infrastructure.Interop;

internal static class NativeMethods
{
    /// <summary>
    /// Window messages. WmHotkey is what Windows posts to the registering window when a global
    /// hotkey is pressed, with the hotkey id in wParam. WmApp starts the range left free for
    /// private application messages.
    /// </summary>
    public const int WmNull = 0x0000;
    public const int WmSettingChange = 0x001A;
    public const int WmContextMenu = 0x007B;
    public const int WmDisplayChange = 0x007E;
    public const int WmLButtonUp = 0x0202;
    public const int WmHotkey = 0x0312;
    public const int WmApp = 0x8000;

    /// <summary>
    /// Notify icon notifications in version 4 mode: NinSelect for selection with the mouse, and
    /// NinKeySelect for keyboard selection, formed by ORing 1 into NinSelect.
    /// </summary>
    public const int NinSelect = 0x0400;
    public const int NinKeySelect = NinSelect | 1;

    /// <summary>
    /// Shell_NotifyIcon commands. NimSetVersion applies the version held in TimeoutOrVersion, such
    /// as NotifyIconVersion4.
    /// </summary>
    public const int NimAdd = 0;
    public const int NimModify = 1;
    public const int NimDelete = 2;
    public const int NimSetVersion = 4;

    /// <summary>
    /// NIF flags, ORed together, that tell Shell_NotifyIcon which NotifyIconData fields are valid.
    /// </summary>
    public const int NifMessage = 0x01;
    public const int NifIcon = 0x02;
    public const int NifTip = 0x04;
    public const int NifShowTip = 0x80;

    public const int NotifyIconVersion4 = 4;

    /// <summary>
    /// AppendMenu flags. MfString is zero, so it marks a text item without adding any bits.
    /// </summary>
    public const uint MfString = 0x00000000;
    public const uint MfGrayed = 0x00000001;
    public const uint MfSeparator = 0x00000800;

    /// <summary>
    /// TrackPopupMenuEx flags. With TpmReturnCmd the call returns the chosen item id instead of
    /// posting a command message, and TpmNoNotify suppresses notification messages during tracking.
    /// </summary>
    public const uint TpmLeftAlign = 0x0000;
    public const uint TpmRightButton = 0x0002;
    public const uint TpmRightAlign = 0x0008;
    public const uint TpmBottomAlign = 0x0020;
    public const uint TpmNoNotify = 0x0080;
    public const uint TpmReturnCmd = 0x0100;

    /// <summary>
    /// GWL_EXSTYLE index for Get/SetWindowLongPtr, plus extended styles: WsExTransparent lets mouse
    /// input pass through, WsExToolWindow keeps a window off the taskbar, and WsExNoActivate stops
    /// it taking focus when clicked.
    /// </summary>
    public const int GwlExStyle = -20;
    public const int WsExTransparent = 0x00000020;
    public const int WsExToolWindow = 0x00000080;
    public const int WsExNoActivate = 0x08000000;
    public const uint SwpNoSize = 0x0001;
    public const uint SwpNoMove = 0x0002;
    public const uint SwpNoActivate = 0x0010;
    /// <summary>
    /// HWND_TOPMOST, the special insertAfter value of -1 for SetWindowPos that places a window
    /// above all non-topmost windows.
    /// </summary>
    public static readonly nint HwndTopmost = new(-1);

    /// <summary>
    /// GetSystemMetrics indexes for the small icon width and for whether popup menus drop
    /// right-aligned to their item.
    /// </summary>
    public const int SmCxSmIcon = 49;
    public const int SmMenuDropAlignment = 40;
    /// <summary>
    /// MonitorFromPoint falls back to the primary monitor when the point lies on no monitor.
    /// MdtEffectiveDpi asks GetDpiForMonitor for the DPI after user scaling.
    /// </summary>
    public const uint MonitorDefaultToPrimary = 0x00000001;
    public const int MdtEffectiveDpi = 0;
    /// <summary>
    /// DWM attribute for window corner preference, and the value that requests rounded corners,
    /// passed by reference to DwmSetWindowAttribute.
    /// </summary>
    public const int DwmaWindowCornerPreference = 33;
    public const int DwmcpRound = 2;

    /// <summary>
    /// ERROR_HOTKEY_ALREADY_REGISTERED, which RegisterHotKey leaves as the last error when the
    /// combination is already taken.
    /// </summary>
    public const int ErrorHotkeyAlreadyRegistered = 1409;

    /// <summary>
    /// Virtual-key codes for Shift, Ctrl and Alt, for polling with GetAsyncKeyState.
    /// </summary>
    public const int VkShift = 0x10;
    public const int VkControl = 0x11;
    public const int VkMenu = 0x12;

    /// <summary>
    /// SetLastError = true lets callers read the failure reason with Marshal.GetLastWin32Error
    /// right after the call. Imports without it give no dependable error code.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint window, int id);

    /// <summary>
    /// The high bit of the returned short is set while the key is down.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern int RegisterWindowMessage(string name);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint CreatePopupMenu();

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    public static extern bool SetMenuDefaultItem(nint menu, uint item, uint byPosition);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint window, nint parameters);

    [DllImport("user32.dll")]
    public static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeServerProcessId(SafeHandle pipe, out uint processId);

    [DllImport("user32.dll")]
    public static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetricsForDpi(int index, uint dpi);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(NativePoint point, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint CreateIconIndirect(ref IconInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// Bound to the wide, pointer-sized exports, so style values are read and written as nint.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern nint SetWindowLongPtr(nint window, int index, nint value);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    public static extern bool ShellNotifyIcon(int message, ref NotifyIconData data);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount, [MarshalAs(UnmanagedType.LPArray)] byte[] bits);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint handle);

    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    [StructLayout(LayoutKind.Sequential)]
    public struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Mirrors NOTIFYICONDATAW. The strings are marshalled inline as fixed Unicode buffers of 128,
    /// 256 and 64 characters. Size must hold the marshalled size of the struct before it is passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconData
    {
        public int Size;
        public nint Window;
        public int Id;
        public int Flags;
        public int CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public int State;
        public int StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        /// <summary>
        /// A union in the native struct: the balloon timeout or, with NimSetVersion, the requested
        /// version.
        /// </summary>
        public int TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string? InfoTitle;
        public int InfoFlags;
        public Guid GuidItem;
        public nint BalloonIcon;
    }

    /// <summary>
    /// ICONINFO for CreateIconIndirect. IsIcon is a BOOL stored as int: nonzero for an icon, zero
    /// for a cursor that uses the hotspot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IconInfo
    {
        public int IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint Mask;
        public nint Color;
    }

    /// <summary>
    /// BITMAPINFOHEADER. For CreateDIBSection, a negative Height describes a top-down bitmap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }
}
