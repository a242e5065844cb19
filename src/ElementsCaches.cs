using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class ElementsCaches
{
    private const string Title = "Veldabex";
    private const string FolderName = "ElementsCaches";
    private const string AppFileName = "ElementsCaches.exe";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElementsCaches";
    private const uint VisibilityMask = 0x00040001;
    private const uint VisibilityBits = 0x00008001;

    private static readonly string[] MenuLocations = new[]
    {
        @"Software\Classes\Directory\Background\shell",
        @"Software\Classes\DesktopBackground\Shell",
        @"Software\Classes\Directory\shell"
    };

    private static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string InstallFolder = Path.Combine(LocalData, FolderName);
    private static readonly string InstalledApp = Path.Combine(InstallFolder, AppFileName);
    private static readonly string RunningApp = Application.ExecutablePath;

    [DllImport("shell32.dll")]
    private static extern void SHGetSetSettings(ref ShellState state, uint mask, bool set);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0) Install();
            else if (args.Length == 1 && args[0] == "/uninstall") Uninstall();
            else if (args.Length == 1 && (args[0] == "/show" || args[0] == "/hide")) SetVisibility(args[0] == "/show");
            else return 2;
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Install()
    {
        if (MessageBox.Show("Ajouter les commandes d’affichage au menu contextuel de l’Explorateur et du Bureau pour votre compte ?",
            Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

        Directory.CreateDirectory(InstallFolder);
        if (!string.Equals(RunningApp, InstalledApp, StringComparison.OrdinalIgnoreCase))
            File.Copy(RunningApp, InstalledApp, true);

        foreach (var location in MenuLocations)
        {
            RegisterCommand(location, "ElementsCaches.1.Show", "Afficher les éléments cachés", "/show");
            RegisterCommand(location, "ElementsCaches.2.Hide", "Remasquer les éléments cachés", "/hide");
        }

        using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            uninstall.SetValue("DisplayName", Title);
            uninstall.SetValue("DisplayVersion", "1.1.0");
            uninstall.SetValue("DisplayIcon", Quote(InstalledApp) + ",0");
            uninstall.SetValue("InstallLocation", InstallFolder);
            uninstall.SetValue("UninstallString", Quote(InstalledApp) + " /uninstall");
            uninstall.SetValue("NoModify", 1);
            uninstall.SetValue("NoRepair", 1);
        }

        NotifyMenuChanged();
        MessageBox.Show("Installation terminée. Faites un clic droit dans un dossier ou sur le Bureau.\n\nSous Windows 11, ouvrez « Afficher plus d’options ».",
            Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void RegisterCommand(string location, string name, string label, string argument)
    {
        using (var verb = Registry.CurrentUser.CreateSubKey(location + "\\" + name))
        {
            verb.SetValue("", label);
            verb.SetValue("Icon", Quote(InstalledApp) + ",0");
            using (var command = verb.CreateSubKey("command"))
                command.SetValue("", Quote(InstalledApp) + " " + argument);
        }
    }

    private static void Uninstall()
    {
        if (MessageBox.Show("Retirer les commandes du menu contextuel ?", Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        foreach (var location in MenuLocations)
        {
            Registry.CurrentUser.DeleteSubKeyTree(location + "\\ElementsCaches.1.Show", false);
            Registry.CurrentUser.DeleteSubKeyTree(location + "\\ElementsCaches.2.Hide", false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        NotifyMenuChanged();
        MessageBox.Show("Les commandes ont été retirées.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);

        if (File.Exists(InstalledApp))
        {
            var arguments = "/d /c for /l %i in (1,1,5) do @if exist ElementsCaches\\ElementsCaches.exe " +
                "(ping.exe -n 2 127.0.0.1 >nul & del /q ElementsCaches\\ElementsCaches.exe 2>nul & " +
                "if not exist ElementsCaches\\ElementsCaches.exe rd ElementsCaches 2>nul)";
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), arguments)
            {
                WorkingDirectory = LocalData,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using (Process.Start(start)) { }
        }
    }

    private static void SetVisibility(bool show)
    {
        var state = new ShellState { Flags = show ? VisibilityBits : 0 };
        SHGetSetSettings(ref state, VisibilityMask, true);

        // Read back the state instead of assuming the call succeeded.
        state = new ShellState();
        SHGetSetSettings(ref state, VisibilityMask, false);
        if ((state.Flags & VisibilityBits) != (show ? VisibilityBits : 0))
            throw new InvalidOperationException("Windows n’a pas appliqué le réglage d’affichage demandé.");

        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
        {
            var path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(path)) SHChangeNotify(0x00001000, 0x5, path, IntPtr.Zero);
        }

        var shellType = Type.GetTypeFromProgID("Shell.Application");
        dynamic shell = Activator.CreateInstance(shellType);
        dynamic windows = shell.Windows();
        for (int index = 0; index < windows.Count; index++)
        {
            try
            {
                var item = windows.Item(index);
                if (item == null) continue;
                if (string.Equals(Path.GetFileName((string)item.FullName), "explorer.exe", StringComparison.OrdinalIgnoreCase))
                    item.Refresh();
            }
            catch (COMException)
            {
                // Explorer can be closing a window while the snapshot is being read.
            }
        }
    }

    private static void NotifyMenuChanged()
    {
        SHChangeNotify(0x08000000, 0, null, IntPtr.Zero);
    }

    private static string Quote(string path)
    {
        return "\"" + path + "\"";
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    private struct ShellState
    {
        public uint Flags;
    }
}
