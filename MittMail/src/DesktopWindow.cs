/*
 * Runs a web mail session in native WinForms windows backed by WebView2. EnsureRuntime confirms
 * the runtime is present and, if not, installs it from a bundled setup after the user agrees. The
 * constructor builds a maximized main form; when that form is first shown, it creates one shared
 * WebView2 environment and navigates to the session URL. Attach wires every view so it stays on
 * the session's origin and hands other addresses to an external opener. Pop-ups for a few local
 * paths become child forms, tracked in a list so Dispose can close them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class DesktopWindow : IDisposable {
 public static void EnsureRuntime(string root){
  // If the version query does not throw, the runtime is already installed and the method returns
  // at once.
  try { CoreWebView2Environment.GetAvailableBrowserVersionString(null,null); return; } catch(WebView2RuntimeNotFoundException) { }
  string setup=Path.Combine(root,"MicrosoftEdgeWebview2Setup.exe");
  if(!File.Exists(setup)) throw new Exception("Microsoft WebView2-keyrsluumhverfi vantar. Settu nýjustu útgáfu Mitt Mail upp aftur.");
  if(MessageBox.Show("Mitt Mail þarf Microsoft WebView2-keyrsluumhverfi fyrir eigin forritsglugga. Ekki þarf að skipta um sjálfgefinn vafra.\n\nSækja og setja keyrsluumhverfið upp núna? Nettenging þarf að vera til staðar.","Mitt Mail",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes) throw new Exception("WebView2 var ekki sett upp. Mitt Mail opnar ekki venjulegan vafraglugga í stað forritsins.");
  // Waits at most 300000 ms (five minutes); a timeout throws but leaves the installer running.
  using(Process p=Process.Start(new ProcessStartInfo(setup,"/silent /install"){UseShellExecute=false,CreateNoWindow=true})) { if(!p.WaitForExit(300000)) throw new Exception("WebView2-uppsetning er enn í gangi. Ljúktu henni og opnaðu Mitt Mail aftur."); }
  // Re-checks after setup; any failure here becomes the single "install failed" error.
  try { CoreWebView2Environment.GetAvailableBrowserVersionString(null,null); }
  catch { throw new Exception("WebView2-uppsetning tókst ekki. Athugaðu Windows-öryggistilkynningar og nettengingu og opnaðu Mitt Mail aftur."); }
 }
 private readonly Form main;
 private readonly List<Form> children=new List<Form>();
 private readonly string session;
 private readonly string profile;
 private readonly string origin;
 private readonly Action closed;
 private readonly Action<string> log;
 private readonly Action<string> openExternal;
 /// <summary>
 /// Assigned in the Shown handler; Attach passes it on, so every view shares one profile folder.
 /// </summary>
 private CoreWebView2Environment environment;
 private bool disposed;

 public DesktopWindow(string url,string data,Action onClose,Action<string> logger,Action<string> externalOpener=null){
  openExternal=externalOpener??External;
  session=url; profile=Path.Combine(data,"webview2-profile"); origin=new Uri(url).GetLeftPart(UriPartial.Authority); closed=onClose; log=logger;
  main=CreateForm("Mitt Mail");
  // A user close only hides the form. Once Dispose sets disposed, closes go through and FormClosed
  // no longer calls onClose.
  main.WindowState=FormWindowState.Maximized; main.FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(!disposed&&e.CloseReason==CloseReason.UserClosing){ e.Cancel=true; main.Hide(); } }; main.FormClosed+=delegate { if(!disposed) closed(); };
  main.Resize+=delegate { if(main.WindowState==FormWindowState.Minimized) main.Hide(); };
  // Async void handler: every failure is caught, logged by type name, shown to the user and
  // reported through closed.
  main.Shown+=async delegate {
   try {
    environment=await CoreWebView2Environment.CreateAsync(null,profile,new CoreWebView2EnvironmentOptions("--disable-features=Translate,TranslateUI"));
    WebView2 view=await Attach(main);
    view.CoreWebView2.Navigate(session);
    logger("Native Mitt Mail WebView2 window opened.");
   } catch(Exception ex){ logger("Native window failed: "+ex.GetType().Name); MessageBox.Show("Ekki tókst að opna Mitt Mail-gluggann.\n"+ex.Message,"Mitt Mail"); closed(); }
  };
 }
 public void RefreshMail(){
  if(disposed || main.IsDisposed) return;
  // Calls from other threads are re-queued onto the UI thread and return immediately.
  if(main.InvokeRequired){ main.BeginInvoke(new Action(RefreshMail)); return; }
  // Only views currently on the session origin get the script, which runs only if the page defines
  // the function.
  foreach(Control c in main.Controls){ WebView2 v=c as WebView2; if(v!=null && v.CoreWebView2!=null && v.Source!=null && Local(v.Source.ToString())) v.CoreWebView2.ExecuteScriptAsync("if(typeof refreshAfterNotification==='function')refreshAfterNotification();"); }
 }
 private Form CreateForm(string title){ var form=new MittMailWindow{Text=title,Width=1200,Height=850,MinimumSize=new Size(800,550),StartPosition=FormStartPosition.CenterScreen,BackColor=Color.FromArgb(9,20,37),Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath)}; form.HandleCreated+=delegate { try { ShellIdentity.Window(form.Handle,Application.ExecutablePath); } catch(Exception ex){ log("Taskbar identity: "+ex.GetType().Name); } }; return form; }
 /// <summary>
 /// Unparsable or relative addresses count as not local.
 /// </summary>
 private bool Local(string address){ Uri u; return Uri.TryCreate(address,UriKind.Absolute,out u)&&u.GetLeftPart(UriPartial.Authority)==origin; }
 private static void External(string address){
  Uri u;
  if(!Uri.TryCreate(address,UriKind.Absolute,out u)) return;
  // Only http, https and mailto reach the shell; any other scheme is dropped silently.
  if(u.Scheme!="https"&&u.Scheme!="http"&&u.Scheme!="mailto") return;
  try { Process.Start(new ProcessStartInfo(u.AbsoluteUri){UseShellExecute=true}); }
  catch { MessageBox.Show("Ekki tókst að opna tengil í sjálfgefnum vafra.","Mitt Mail"); }
 }
 private async void OnNewWindow(object sender,CoreWebView2NewWindowRequestedEventArgs e){
  // Always handled, so WebView2 never opens its own pop-up; unsupported local paths are simply
  // dropped.
  e.Handled=true;
  if(e.Uri=="about:blank") return;
  if(!Local(e.Uri)) { openExternal(e.Uri); return; }
  Uri parsed=new Uri(e.Uri);
  if(parsed.AbsolutePath!="/message-window" && parsed.AbsolutePath!="/folder-window" && !parsed.AbsolutePath.StartsWith("/api/print/",StringComparison.Ordinal)) return;
  // The deferral holds the request open while Attach awaits; finally completes it even when
  // creation fails.
  CoreWebView2Deferral deferral=e.GetDeferral();
  Form child=null;
  try {
   child=CreateForm(parsed.AbsolutePath=="/folder-window"?"Mappa · Mitt Mail":"Skeyti · Mitt Mail");
   children.Add(child);
   child.FormClosed+=delegate { children.Remove(child); };
   WebView2 view=await Attach(child);
   // Assigning NewWindow makes the requested page load in the child's view.
   e.NewWindow=view.CoreWebView2;
   child.Show();
  } catch(Exception ex){ if(child!=null) child.Dispose(); log("Message window failed: "+ex.GetType().Name); }
  finally { deferral.Complete(); }
 }
 private async Task<WebView2> Attach(Form form){
  WebView2 view=new WebView2(); view.Dock=DockStyle.Fill; view.DefaultBackgroundColor=Color.FromArgb(9,20,37); form.Controls.Add(view); view.BringToFront();
  await view.EnsureCoreWebView2Async(environment);
  CoreWebView2 core=view.CoreWebView2; core.Settings.AreDefaultContextMenusEnabled=true; core.Settings.AreDevToolsEnabled=false; core.Settings.IsStatusBarEnabled=false;
  // Off-origin navigation is cancelled and opened externally; a child form closes as well, since
  // it would be left empty.
  core.NavigationStarting+=delegate(object sender,CoreWebView2NavigationStartingEventArgs e){ if(e.Uri=="about:blank" || Local(e.Uri))return; e.Cancel=true; openExternal(e.Uri); if(form!=main) form.Close(); };
  core.NewWindowRequested+=OnNewWindow;
  core.WindowCloseRequested+=delegate { form.Close(); };
  core.DocumentTitleChanged+=delegate { if(form!=main) form.Text=core.DocumentTitle; };
  form.FormClosed+=delegate { view.Dispose(); };
  return view;
 }
 public void Open(){ if(disposed)return; main.Show(); main.WindowState=FormWindowState.Maximized; main.Activate(); }
 public void Hide(){ if(!disposed)main.Hide(); }
 /// <summary>
 /// disposed is set first so FormClosing stops hiding and FormClosed skips onClose; ToArray is
 /// needed because closing a child removes it from children.
 /// </summary>
 public void Dispose(){ if(disposed)return; disposed=true; foreach(Form child in children.ToArray()) child.Close(); main.Close(); main.Dispose(); }
}
