/*
 * Lets exporters write to a scratch file and replace the destination only afterwards, so a failed
 * export never touches an existing file.
 */
using System;
using System.IO;

namespace PrintAlign_WinUI;

public static class OutputFiles
{
    public static string TemporaryPath(string destination)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(destination))
                     ?? throw new ArgumentException("Ruta de salida no válida.");
        // Same folder as the destination, so Commit stays a move within one volume.
        return Path.Combine(folder, ".printalign-" + Guid.NewGuid().ToString("N") + ".tmp");
    }

    public static void Commit(string temporary, string destination)
    {
        File.Move(temporary, destination, true);
    }

    public static void Cleanup(string temporary)
    {
        if (File.Exists(temporary)) File.Delete(temporary);
    }
}
