/*
 * Creates a Windows shell shortcut by late binding to a COM object chosen by a fixed CLSID. The
 * shortcut points at an executable, uses its folder as the working directory and takes its first
 * icon.
 */
namespace MelvoVex;

using System.IO;
using System;

public static class ShortcutHelper
{
    public static void CreateShortcut(string shortcutPath, string targetExe)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        var shellType = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"))!;
        var shell = Activator.CreateInstance(shellType)!;
        // InvokeMember and dynamic are used because the COM type has no compile-time interface
        // here.
        dynamic shortcut = shell.GetType().InvokeMember("CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod,
            null, shell, [shortcutPath])!;
        shortcut.TargetPath = targetExe;
        shortcut.WorkingDirectory = Path.GetDirectoryName(targetExe)!;
        shortcut.IconLocation = targetExe + ",0";
        shortcut.Description = "Quamezo Launcher";
        shortcut.Save();
    }
}
