/*
 * Explorer's own right-click menu for one file, shown at the mouse. The file's parent folder hands
 * out the file's IContextMenu (SHParseDisplayName, SHBindToParent, IShellFolder.GetUIObjectOf);
 * QueryContextMenu fills a popup menu and TrackPopupMenuEx shows it and returns the command
 * chosen. That command's verb goes to the caller first, so "rename" and "delete" run through the
 * app's own handling; any other command is carried out by the shell through InvokeCommand. While
 * the menu is open, the owner window's menu messages go to IContextMenu2, which fills and draws
 * submenus such as Send to and Open with.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CalvaVex;

/// <summary>The menu Explorer shows for a file, in this app.</summary>
internal static class ShellMenu
{
    private const uint First = 1, Last = 0x7FFF;
    private const uint CMF_NORMAL = 0, CMF_CANRENAME = 0x10, GCS_VERBW = 4, TPM_RIGHTBUTTON = 0x2, TPM_RETURNCMD = 0x100;
    private const int WM_DRAWITEM = 0x2B, WM_MEASUREITEM = 0x2C, WM_INITMENUPOPUP = 0x117, SW_SHOWNORMAL = 1;

    /// <summary>
    /// Shows the menu at the mouse; verb gets the chosen command's verb and returns true when it
    /// carried it out itself. True when a command was carried out, false when the menu was closed
    /// with nothing chosen.
    /// </summary>
    public static bool Show(Window owner, string path, Func<string, bool> verb)
    {
        var hwnd = new WindowInteropHelper(owner).Handle;
        Marshal.ThrowExceptionForHR(SHParseDisplayName(Path.GetFullPath(path), IntPtr.Zero, out var pidl, 0, out _));
        var menu = IntPtr.Zero;
        object? folder = null, handler = null;
        HwndSource? source = null;
        HwndSourceHook? hook = null;
        try
        {
            var folderId = typeof(IShellFolder).GUID;
            Marshal.ThrowExceptionForHR(SHBindToParent(pidl, ref folderId, out folder, out var child));
            var menuId = typeof(IContextMenu).GUID;
            Marshal.ThrowExceptionForHR(((IShellFolder)folder).GetUIObjectOf(hwnd, 1, [child], ref menuId, IntPtr.Zero, out handler));
            var context = (IContextMenu)handler;
            menu = CreatePopupMenu();
            Marshal.ThrowExceptionForHR(context.QueryContextMenu(menu, 0, First, Last, CMF_NORMAL | CMF_CANRENAME));

            // Submenus are filled and drawn by the handler only when it sees these messages.
            if (handler is IContextMenu2 submenus && HwndSource.FromHwnd(hwnd) is { } s)
            {
                source = s;
                hook = (IntPtr _, int msg, IntPtr w, IntPtr l, ref bool handled) =>
                {
                    if (msg is not (WM_INITMENUPOPUP or WM_DRAWITEM or WM_MEASUREITEM)) return IntPtr.Zero;
                    submenus.HandleMenuMsg((uint)msg, w, l);
                    handled = true;
                    return msg == WM_INITMENUPOPUP ? IntPtr.Zero : 1;
                };
                s.AddHook(hook);
            }

            GetCursorPos(out var at);
            var chosen = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, at.X, at.Y, hwnd, IntPtr.Zero);
            if (chosen < First) return false;
            var id = chosen - First;
            if (Verb(context, id) is { Length: > 0 } name && verb(name.ToLowerInvariant())) return true;
            var info = new CMINVOKECOMMANDINFO
            {
                cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFO>(), hwnd = hwnd, lpVerb = (IntPtr)id, nShow = SW_SHOWNORMAL
            };
            Marshal.ThrowExceptionForHR(context.InvokeCommand(ref info));
            return true;
        }
        finally
        {
            if (hook != null) source!.RemoveHook(hook);
            if (menu != IntPtr.Zero) DestroyMenu(menu);
            if (handler != null) Marshal.ReleaseComObject(handler);
            if (folder != null) Marshal.ReleaseComObject(folder);
            Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <summary>The language-neutral verb of a command ("rename", "delete", "open"), or null when it has none.</summary>
    private static string? Verb(IContextMenu context, uint id)
    {
        var buffer = Marshal.AllocCoTaskMem(520);
        try
        {
            Marshal.WriteInt16(buffer, 0);
            return context.GetCommandString((UIntPtr)id, GCS_VERBW, IntPtr.Zero, buffer, 260) >= 0
                ? Marshal.PtrToStringUni(buffer) : null;
        }
        finally { Marshal.FreeCoTaskMem(buffer); }
    }

    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        // The methods before GetUIObjectOf hold its place in the table; they are never called here.
        void ParseDisplayName();
        void EnumObjects();
        void BindToObject();
        void BindToStorage();
        void CompareIDs();
        void CreateViewObject();
        void GetAttributesOf();
        [PreserveSig]
        int GetUIObjectOf(IntPtr owner, uint count, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] children, ref Guid iid,
            IntPtr reserved, [MarshalAs(UnmanagedType.Interface)] out object result);
    }

    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO info);
        [PreserveSig] int GetCommandString(UIntPtr command, uint type, IntPtr reserved, IntPtr name, uint size);
    }

    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO info);
        [PreserveSig] int GetCommandString(UIntPtr command, uint type, IntPtr reserved, IntPtr name, uint size);
        [PreserveSig] int HandleMenuMsg(uint msg, IntPtr wParam, IntPtr lParam);
    }

    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct CMINVOKECOMMANDINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd, lpVerb, lpParameters, lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public IntPtr hIcon;
    }

    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, IntPtr bindContext, out IntPtr pidl, uint attributesIn, out uint attributesOut);

    [DllImport("shell32.dll")]
    private static extern int SHBindToParent(IntPtr pidl, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object folder, out IntPtr child);

    [DllImport("user32.dll")] private static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll")] private static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] private static extern uint TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr hwnd, IntPtr parameters);
}
