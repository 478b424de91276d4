using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Takes the mail service's notification files from desktop-notifications in name order and turns
/// them into tray balloons and window requests.
/// </summary>
internal sealed class MailNotifications : IDisposable {
    private readonly string folder;
    private readonly NotifyIcon tray;
    private readonly Action open;
    private readonly Action hide;
    private readonly Action<string> log;
    private readonly Action refresh;
    private readonly FileSystemWatcher watcher;
    private readonly WindowsFormsSynchronizationContext ui;
    private readonly object guard = new object();
    private bool disposed;

    public MailNotifications(string url, string dataDir, string baseDir, NotifyIcon tray, Action open, Action hide, Action<string> log, Action refresh) {
        this.tray = tray;
        this.open = open;
        this.hide = hide;
        this.log = log;
        this.refresh = refresh;
        folder = Path.Combine(dataDir, "desktop-notifications");
        Directory.CreateDirectory(folder);
        // Created on the UI thread, so balloons and window requests from the watcher's threads can
        // be posted back to it.
        ui = new WindowsFormsSynchronizationContext();
        tray.BalloonTipClicked += OnBalloonClicked;
        // The service renames each finished .tmp file to .json, so both a rename and a plain create
        // mean a file is ready.
        watcher = new FileSystemWatcher(folder);
        watcher.Created += (sender, e) => Drain();
        watcher.Renamed += (sender, e) => Drain();
        watcher.EnableRaisingEvents = true;
        // Files written while the app was closed are handled too, before any new one.
        ThreadPool.QueueUserWorkItem(state => Drain());
    }

    private void OnBalloonClicked(object sender, EventArgs e) {
        if (!disposed) open();
    }

    private void OnUi(Action action) {
        // Dispose may come between the post and its turn on the UI thread.
        ui.Post(state => {
            if (!disposed) action();
        }, null);
    }

    private void Drain() {
        // One drain at a time, so files are handled once each and in name order.
        lock (guard) {
            string[] files;
            try {
                files = Directory.GetFiles(folder, "*.json");
            } catch (Exception ex) {
                log("Notifications folder unreadable: " + ex.GetType().Name);
                return;
            }
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files) {
                if (disposed) return;
                Dictionary<string, object> notification = null;
                try {
                    notification = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object>;
                } catch {
                }
                try {
                    File.Delete(file);
                } catch (Exception ex) {
                    log("Notification not removed: " + Path.GetFileName(file) + " (" + ex.GetType().Name + ")");
                }
                Handle(Path.GetFileName(file), notification);
            }
        }
    }

    private static string Text(Dictionary<string, object> notification, string name) {
        object value;
        return notification != null && notification.TryGetValue(name, out value) ? value as string : null;
    }

    private void Handle(string name, Dictionary<string, object> notification) {
        string window = Text(notification, "window");
        string title = Text(notification, "title");
        string text = Text(notification, "text");
        if (window == "open") {
            OnUi(open);
        } else if (window == "hide") {
            OnUi(hide);
        } else if (window == null && title != null && text != null) {
            OnUi(() => tray.ShowBalloonTip(10000, title, text, ToolTipIcon.Info));
            // An open window reloads its mail list; RefreshMail posts itself to the UI thread.
            refresh();
        } else {
            log("Notification ignored: " + name);
        }
    }

    public void Dispose() {
        lock (guard) {
            if (disposed) return;
            disposed = true;
        }
        watcher.Dispose();
        tray.BalloonTipClicked -= OnBalloonClicked;
    }
}
