/*
 * Uninstalls the app in two phases. Run from the install folder, it refuses while a MittMail
 * process from that folder runs, asks for confirmation, copies itself into a new GUID-named folder
 * beside the install folder, and starts the copy with "--remove" and its own process id. The copy
 * checks its location, waits for the first process, then removes the URL handler, the install
 * folder, the uninstall registry entry and shortcuts. Any exception ends up in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

class Uninstall {
  /// <summary>
  /// The environment variable, when set, replaces the default install path.
  /// </summary>
  static string Target = Environment.GetEnvironmentVariable("MITT_MAIL_INSTALL_DIR") ?? @"C:\Program Files\Mitt Mail";

  /// <summary>
  /// Recurses through every subfolder and throws on the first reparse point, so a linked folder
  /// stops removal before Directory.Delete runs.
  /// </summary>
  static void CheckTree(string path) {
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new Exception("Uppsetningin inniheldur tengda möppu. Fjarlægðu tengilinn áður en þú fjarlægir forritið.");
    foreach (var child in Directory.GetDirectories(path)) CheckTree(child);
  }

  [STAThread]
  static void Main(string[] args) {
    Application.EnableVisualStyles();
    try {
      if (args.Length == 2 && args[0] == "--remove") {
        var dir = Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath));
        var tempBase = Path.Combine(Path.GetDirectoryName(Target), "Mitt Mail.Uninstall-");
        Guid removalId;
        // The helper only proceeds from a folder whose name is "Mitt Mail.Uninstall-" followed by
        // a 32-hex-digit GUID in Target's parent, the form created below.
        if (!dir.StartsWith(tempBase, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(dir.Substring(tempBase.Length), "N", out removalId)) throw new Exception("Ógild staðsetning hjálparforrits fyrir fjarlægingu.");

        int parent = int.Parse(args[1]);
        // Waits up to 10000 ms for the launching process to exit; ArgumentException means it has
        // already exited.
        try { Process.GetProcessById(parent).WaitForExit(10000); } catch (ArgumentException) {}
        if (!File.Exists(Path.Combine(Target, ".mitt-mail-install"))) throw new Exception("Skráning uppsetningar fannst ekki.");

        using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(@"Software\Classes\mittmail\shell\open\command")) {
          string handler = classKey == null ? null : classKey.GetValue("") as string;
          // The handler key is deleted only if its command is exactly the quoted MittMail.exe path
          // plus "%1"; another program's handler stays.
          if (handler == "\"" + Path.Combine(Target, "MittMail.exe") + "\" \"%1\"") Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\mittmail", false);
        }
        CheckTree(Target);
        Directory.Delete(Target, true);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MittMail", false);
        string group = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Mitt Mail");
        string link = Path.Combine(group, "Mitt Mail.lnk");
        if (File.Exists(link)) File.Delete(link);
        // The Start menu group is removed only once it is empty.
        if (Directory.Exists(group) && Directory.GetFileSystemEntries(group).Length == 0) Directory.Delete(group);
        link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Mitt Mail.lnk");
        if (File.Exists(link)) File.Delete(link);
        MessageBox.Show("Mitt Mail hefur verið fjarlægt. Póstur, reikningar og myndir haldast í gagnamöppu Mitt Mail.", "Mitt Mail");
        return;
      }

      if (!string.Equals(Path.GetDirectoryName(Application.ExecutablePath), Target, StringComparison.OrdinalIgnoreCase)) throw new Exception("Keyrðu fjarlægingu úr uppsettu Mitt Mail-möppunni.");
      foreach (var process in Process.GetProcessesByName("MittMail")) using (process) if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), Target, StringComparison.OrdinalIgnoreCase)) throw new Exception("Lokaðu Mitt Mail með tákninu á tilkynningasvæðinu áður en þú fjarlægir forritið.");
      if (MessageBox.Show("Fjarlægja Mitt Mail? Vistaður póstur og reikningar haldast.", "Mitt Mail", MessageBoxButtons.YesNo, MessageBoxIcon.Question)!=DialogResult.Yes) return;
      // The helper folder lies outside Target, because Target is deleted while the copy runs.
      var temp = Path.Combine(Path.GetDirectoryName(Target), "Mitt Mail.Uninstall-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(temp);
      var copy = Path.Combine(temp, "Uninstall.exe"); File.Copy(Application.ExecutablePath, copy);
      var info = new ProcessStartInfo(copy, "--remove " + Process.GetCurrentProcess().Id); info.UseShellExecute = false; info.CreateNoWindow = true; Process.Start(info);
    } catch (Exception e) { MessageBox.Show(e.Message, "Fjarlægja Mitt Mail", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
  }
}
