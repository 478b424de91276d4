using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Windows share one X display and the launcher's statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Support {
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    public static string NewFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "mitt-mail-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // The programs keep their rules in private members; the tests call them as the programs do.
    public static object Call(Type type, string name, params object[] args) {
        try {
            return type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
        } catch (TargetInvocationException error) {
            throw error.InnerException;
        }
    }

    public static T Field<T>(object owner, string name) {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    // Runs the UI thread's messages until the condition holds, for at most the given time.
    public static bool Pump(Func<bool> done, int seconds = 20) {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done()) {
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static Process Start(string file, string arguments, string variable, string value) {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.EnvironmentVariables[variable] = value;
        return Process.Start(info);
    }
}

/// <summary>The stand-in mail service on a data folder of its own, ended with the test.</summary>
sealed class Service : IDisposable {
    public readonly string Data = Support.NewFolder();
    public readonly Process Process;
    public readonly string Url;

    public Service() {
        string portFile = Path.Combine(Data, "port.txt");
        Process = Run(Data, "--port-file \"" + portFile + "\"");
        Assert.True(Support.Pump(() => File.Exists(portFile) || Process.HasExited), "the service did not start");
        Url = File.ReadAllText(portFile).Trim();
    }

    public static Process Run(string data, string arguments) {
        return Support.Start("python3", "\"" + Path.Combine(Support.Bin, "start_mail.py") + "\" --no-open " + arguments, "MITT_MAIL_DATA_DIR", data);
    }

    public void Dispose() {
        if (!Process.HasExited) Process.Kill();
        Process.WaitForExit(5000);
        Process.Dispose();
    }
}
