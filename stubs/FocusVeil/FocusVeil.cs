// Stand-in for the FocusVeil app, which the installer installs but whose code is not in this
// project. It is shipped as FocusVeil.exe, FocusVeilUpdater.exe and FocusVeilRollback.exe. As the
// helper's host it raises the run flag at offset 56 of the shared map and starts
// VisualDesktopSemanticHelperV4.exe with its own process id, shows a plain window titled with
// "FocusVeil" and its arguments until it is closed, then clears the flag.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        using (MemoryMappedFile map = MemoryMappedFile.CreateOrOpen("Local\\VisualDesktopSemantic_v4", 384, MemoryMappedFileAccess.ReadWrite))
        using (MemoryMappedViewAccessor view = map.CreateViewAccessor(0, 384))
        {
            view.Write(56, 1);
            Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VisualDesktopSemanticHelperV4.exe"), Process.GetCurrentProcess().Id.ToString());
            Form window = new Form();
            window.Text = "FocusVeil " + string.Join(" ", args);
            Application.Run(window);
            view.Write(56, 0);
        }
    }
}
