/*
 * The "Print Align.lnk" shortcut in the user's SendTo folder, which lets the Explorer's "Enviar a"
 * menu hand files to this executable. It is read and written through the WScript.Shell COM object.
 */
using System;
using System.IO;

namespace PrintAlign_WinUI;

public static class SendToInstaller
{
    private static string ShortcutPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "Print Align.lnk");

    private static string Target => Environment.ProcessPath ?? throw new InvalidOperationException("No se encuentra el ejecutable de la aplicación.");

    private static dynamic Shortcut()
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("No se encuentra el servicio de accesos directos de Windows.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        return shell.CreateShortcut(ShortcutPath);
    }

    /// <summary>True when the shortcut exists and targets this executable.</summary>
    public static bool IsInstalled => File.Exists(ShortcutPath) && string.Equals((string)Shortcut().TargetPath, Target, StringComparison.OrdinalIgnoreCase);

    /// <summary>Creates the shortcut, or points an existing one at this executable.</summary>
    public static void Install()
    {
        dynamic shortcut = Shortcut();
        shortcut.TargetPath = Target;
        shortcut.Arguments = "";
        shortcut.WorkingDirectory = Path.GetDirectoryName(Target);
        shortcut.Description = "Enviar archivos a Print Align";
        shortcut.Save();
    }

    public static void Uninstall() => File.Delete(ShortcutPath);
}
