/*
 * Installs the application for the current user from files embedded in this executable. Main reads
 * the switches, confirms the target folder in a custom dialog unless silent, copies each Payload
 * entry out of the manifest resources, adds the reports, updates and DriverPacks folders, writes a
 * Start Menu shortcut, and may then launch the installed program. The process exit code tells
 * callers what happened: 0 for success, 1 for any exception, 2 for a cancelled confirmation. All
 * members are static and share only the constant names and the Payload table.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class SystemCareSetup
{
    private const string ProductName = "gardeLia SystemCare";
    private const string Version = "1.3.0";
    private const string PrimaryExeName = "gardeLiaSystemCare.exe";
    /// <summary>
    /// Each entry pairs a manifest resource name with its path under the install folder, and
    /// InstallPayload copies them in this order. For example, "runtime.Assets.gardelia-icon.ico" is
    /// written to runtime\Assets\gardelia-icon.ico.
    /// </summary>
    private static readonly PayloadFile[] Payload = new PayloadFile[]
    {
        new PayloadFile("gardeLiaSystemCare.exe", "gardeLiaSystemCare.exe"),
        new PayloadFile("VERSION.txt", "VERSION.txt"),
        new PayloadFile("runtime.SystemCare-GUI.ps1", Path.Combine("runtime", "SystemCare-GUI.ps1")),
        new PayloadFile("runtime.Check-PC-Drivers.bat", Path.Combine("runtime", "Check-PC-Drivers.bat")),
        new PayloadFile("runtime.Auto-Install-Missing-Drivers.bat", Path.Combine("runtime", "Auto-Install-Missing-Drivers.bat")),
        new PayloadFile("runtime.Assets.gardelia-icon.ico", Path.Combine("runtime", "Assets", "gardelia-icon.ico")),
        new PayloadFile("runtime.Assets.gardelia-icon.png", Path.Combine("runtime", "Assets", "gardelia-icon.png")),
        new PayloadFile("runtime.Assets.gardelia-logo.png", Path.Combine("runtime", "Assets", "gardelia-logo.png"))
    };

    [STAThread]
    static int Main(string[] args)
    {
        // Switches match whole arguments without regard to case, so "/s" and "--SILENT" both turn
        // on silent mode.
        bool silent = HasArg(args, "/S") || HasArg(args, "--silent");
        // This flag is read only in silent mode. An interactive run asks the user instead.
        bool noLaunch = HasArg(args, "/NOLAUNCH") || HasArg(args, "--no-launch");

        try
        {
            string installDir = GetInstallDir(args);
            if (!silent)
            {
                // Closing this window with the title bar button returns Cancel, so it counts as a
                // refusal, just like the Cancel button.
                DialogResult result = ShowSetupDialog("Install gardeLia SystemCare", "gardeLia SystemCare " + Version + " will be installed to:", installDir, MessageBoxButtons.OKCancel);
                if (result != DialogResult.OK)
                {
                    return 2;
                }
            }

            // InstallPayload creates the runtime folder, so the DriverPacks folder below can be
            // nested in it. The shortcut is written after the files, so its target and icon path
            // name the copied executable.
            InstallPayload(installDir);
            Directory.CreateDirectory(Path.Combine(installDir, "reports"));
            Directory.CreateDirectory(Path.Combine(installDir, "updates"));
            Directory.CreateDirectory(Path.Combine(installDir, "runtime", "DriverPacks"));
            CreateShortcut(installDir);

            string exePath = Path.Combine(installDir, PrimaryExeName);
            // In interactive mode only the Yes button starts the program. Closing the window
            // returns Cancel and skips the launch.
            if (!silent)
            {
                DialogResult result = ShowSetupDialog("Installation complete", "Open gardeLia SystemCare now?", "The setup files were installed successfully.", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    Process.Start(exePath);
                }
            }
            else if (!noLaunch)
            {
                Process.Start(exePath);
            }

            return 0;
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                ShowSetupDialog("gardeLia SystemCare Setup", "Installation failed", ex.Message, MessageBoxButtons.OK);
            }
            return 1;
        }
    }

    /// <summary>
    /// Builds a fixed-size modal form in place of a MessageBox. The title argument fills the header
    /// label, while the window caption is always the setup name. The result is the DialogResult of
    /// the button that was clicked, since each button carries one. A buttons value other than OK,
    /// OKCancel or YesNo adds no buttons at all. The using block disposes the form and its child
    /// controls after ShowDialog returns.
    /// </summary>
    private static DialogResult ShowSetupDialog(string title, string message, string detail, MessageBoxButtons buttons)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = "gardeLia SystemCare Setup";
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.ClientSize = new Size(560, 330);
            dialog.BackColor = Color.White;

            Panel header = new Panel();
            // The header is docked to the top and is 74 pixels high. Every label and box placed
            // directly on the form therefore starts below y = 74.
            header.Dock = DockStyle.Top;
            header.Height = 74;
            header.BackColor = Color.FromArgb(37, 48, 63);
            dialog.Controls.Add(header);

            Label titleLabel = new Label();
            titleLabel.Text = title;
            titleLabel.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            titleLabel.ForeColor = Color.White;
            titleLabel.Location = new Point(22, 13);
            titleLabel.Size = new Size(500, 24);
            titleLabel.AutoEllipsis = true;
            header.Controls.Add(titleLabel);

            Label appLabel = new Label();
            appLabel.Text = ProductName;
            appLabel.Font = new Font("Segoe UI", 8F);
            appLabel.ForeColor = Color.FromArgb(203, 213, 225);
            appLabel.Location = new Point(23, 42);
            appLabel.Size = new Size(260, 18);
            header.Controls.Add(appLabel);

            Label messageLabel = new Label();
            messageLabel.Text = message;
            messageLabel.Font = new Font("Segoe UI", 9F);
            messageLabel.ForeColor = Color.FromArgb(15, 23, 42);
            messageLabel.Location = new Point(24, 98);
            messageLabel.Size = new Size(508, 42);
            dialog.Controls.Add(messageLabel);

            TextBox detailBox = new TextBox();
            detailBox.Multiline = true;
            detailBox.ReadOnly = true;
            detailBox.ScrollBars = ScrollBars.Vertical;
            detailBox.BorderStyle = BorderStyle.FixedSingle;
            detailBox.Font = new Font("Segoe UI", 9F);
            detailBox.BackColor = Color.FromArgb(247, 250, 252);
            detailBox.ForeColor = Color.FromArgb(15, 23, 42);
            detailBox.Text = detail;
            detailBox.Location = new Point(24, 148);
            detailBox.Size = new Size(508, 96);
            dialog.Controls.Add(detailBox);

            // The primary button always sits at x = 420 when it is alone, or at x = 300 with a
            // second button at x = 420. A button is 112 pixels wide, so its right edge is 420 +
            // 112 = 532, which lines up with the detail box edge at 24 + 508 = 532.
            if (buttons == MessageBoxButtons.OK)
            {
                AddSetupButton(dialog, "OK", DialogResult.OK, 420, true);
                // AcceptButton lets Enter pick the primary choice, and CancelButton lets Escape
                // pick the other one.
                dialog.AcceptButton = FindButton(dialog, DialogResult.OK);
            }
            else if (buttons == MessageBoxButtons.OKCancel)
            {
                AddSetupButton(dialog, "OK", DialogResult.OK, 300, true);
                AddSetupButton(dialog, "Cancel", DialogResult.Cancel, 420, false);
                dialog.AcceptButton = FindButton(dialog, DialogResult.OK);
                dialog.CancelButton = FindButton(dialog, DialogResult.Cancel);
            }
            else if (buttons == MessageBoxButtons.YesNo)
            {
                AddSetupButton(dialog, "Yes", DialogResult.Yes, 300, true);
                AddSetupButton(dialog, "No", DialogResult.No, 420, false);
                dialog.AcceptButton = FindButton(dialog, DialogResult.Yes);
                dialog.CancelButton = FindButton(dialog, DialogResult.No);
            }

            return dialog.ShowDialog();
        }
    }

    private static void AddSetupButton(Form dialog, string text, DialogResult result, int left, bool primary)
    {
        Button button = new Button();
        button.Text = text;
        button.DialogResult = result;
        button.FlatStyle = FlatStyle.Flat;
        // The buttons sit at y = 270 with a height of 34, so they end at 304. That is inside the
        // 330-pixel client area and below the detail box, which ends at 148 + 96 = 244.
        button.Location = new Point(left, 270);
        button.Size = new Size(112, 34);
        button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        button.BackColor = primary ? Color.FromArgb(15, 118, 110) : Color.White;
        button.ForeColor = primary ? Color.White : Color.FromArgb(15, 23, 42);
        button.FlatAppearance.BorderColor = primary ? Color.FromArgb(15, 118, 110) : Color.FromArgb(206, 216, 226);
        dialog.Controls.Add(button);
    }

    /// <summary>
    /// Only the form's direct children are searched, which works because AddSetupButton adds the
    /// buttons there. It returns the first match, or null if no button has that result.
    /// </summary>
    private static Button FindButton(Form dialog, DialogResult result)
    {
        foreach (Control control in dialog.Controls)
        {
            Button button = control as Button;
            if (button != null && button.DialogResult == result)
            {
                return button;
            }
        }
        return null;
    }

    private static string GetInstallDir(string[] args)
    {
        // The loop stops one short of the last argument, so a trailing "/DIR" with no value is
        // ignored and the default folder is used. The first "/DIR" or "--dir" found wins, and a
        // relative value is resolved against the current working directory.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "/DIR", StringComparison.OrdinalIgnoreCase) || string.Equals(args[i], "--dir", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(args[i + 1]);
            }
        }
        // With no folder switch, the default is under the user's local application data, in
        // Programs\gardeLia\SystemCare.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "gardeLia", "SystemCare");
    }

    private static bool HasArg(string[] args, string name)
    {
        foreach (string arg in args)
        {
            if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static void InstallPayload(string installDir)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        foreach (PayloadFile item in Payload)
        {
            string targetPath = Path.Combine(installDir, item.RelativePath);
            string targetDir = Path.GetDirectoryName(targetPath);
            // The check guards against an empty directory name. Each entry's folder is created
            // before its file is written, so nested paths such as runtime\Assets need no earlier
            // step.
            if (!string.IsNullOrEmpty(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            using (Stream stream = assembly.GetManifestResourceStream(item.ResourceName))
            {
                if (stream == null)
                {
                    // Files copied before the missing resource stay on disk. Main turns this
                    // exception into exit code 1.
                    throw new InvalidOperationException("Missing setup payload: " + item.ResourceName);
                }

                // File.Create truncates an existing file, so running setup again overwrites the
                // earlier copy.
                using (FileStream output = File.Create(targetPath))
                {
                    stream.CopyTo(output);
                }
            }
        }
    }

    /// <summary>
    /// The shortcut goes in the per-user Start Menu under Programs\gardeLia, matching the per-user
    /// default install folder.
    /// </summary>
    private static void CreateShortcut(string installDir)
    {
        // The Programs\gardeLia folder is created if it is missing, and the shortcut name is
        // fixed.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "gardeLia");
        Directory.CreateDirectory(folder);
        string shortcut = Path.Combine(folder, "gardeLia SystemCare.lnk");
        string exePath = Path.Combine(installDir, PrimaryExeName);

        // Creating ShellLink starts the shell's link COM object, and the cast asks that object for
        // IShellLinkW.
        IShellLinkW link = (IShellLinkW)new ShellLink();
        link.SetPath(exePath);
        link.SetWorkingDirectory(installDir);
        link.SetDescription(ProductName);
        // Index 0 selects the first icon embedded in the installed executable.
        link.SetIconLocation(exePath, 0);
        // The same COM object also implements IPersistFile, and Save writes the .lnk file to the
        // Start Menu path.
        IPersistFile file = (IPersistFile)link;
        file.Save(shortcut, true);
    }

    /// <summary>
    /// An immutable pair that links an embedded resource name to its target path relative to the
    /// install folder.
    /// </summary>
    private sealed class PayloadFile
    {
        public PayloadFile(string resourceName, string relativePath)
        {
            ResourceName = resourceName;
            RelativePath = relativePath;
        }

        public string ResourceName { get; private set; }
        public string RelativePath { get; private set; }
    }

    /// <summary>
    /// The GUID is the class ID of the Windows shell link object. ComImport makes "new ShellLink()"
    /// create that COM object.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// IUnknown-based COM interfaces are called by vtable slot. These methods must therefore stay
    /// in exactly this order, even the ones never called, or SetPath and the other calls would
    /// reach the wrong entries.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>
    /// GetClassID comes first because IPersistFile extends IPersist. Only Save is used here, but
    /// the earlier slots must remain so Save keeps its vtable position.
    /// </summary>
    [ComImport]
    [Guid("0000010B-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid pClassID);
        void IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, bool fRemember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
    }
}
