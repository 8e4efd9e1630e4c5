/*
 * Sets a window's small and large icons and checks, through shell32 and user32 calls, that the
 * process's taskbar ID is TalreRen.LocalTTSStudio and that the window reports both icons.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
namespace TalreRen.LocalTtsStudio {
/// <summary>
/// The taskbar identity and window icons, set and read through the Windows shell.
/// </summary>
internal static class ShellIdentity { [DllImport("shell32.dll",CharSet=CharSet.Unicode)] public static extern int SetCurrentProcessExplicitAppUserModelID(string id); [DllImport("shell32.dll",CharSet=CharSet.Unicode)] static extern int GetCurrentProcessExplicitAppUserModelID(out string id); [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window,int message,IntPtr kind,IntPtr icon);
 /// <summary>
 /// The third argument picks the kind, zero for small and one for large, as Verify reads them back;
 /// a null icon leaves that kind as it was.
 /// </summary>
 public static void Apply(IntPtr window,Icon? small,Icon? large){if(small!=null)SendMessage(window,0x80,IntPtr.Zero,small.Handle);if(large!=null)SendMessage(window,0x80,(IntPtr)1,large.Handle);}
 public static void Verify(IntPtr window){Marshal.ThrowExceptionForHR(GetCurrentProcessExplicitAppUserModelID(out string id));if(id!="TalreRen.LocalTTSStudio")throw new IOException("The taskbar AppUserModelID is "+id+".");if(SendMessage(window,0x7F,IntPtr.Zero,IntPtr.Zero)==IntPtr.Zero||SendMessage(window,0x7F,(IntPtr)1,IntPtr.Zero)==IntPtr.Zero)throw new IOException("The window has no small or large icon.");}}
}
