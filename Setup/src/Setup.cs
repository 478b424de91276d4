/*
 * Installs a Windows desktop program for all users from a zip payload embedded in this executable.
 * Main handles two modes that show no dialog: --inspect writes a payload summary and --preview
 * renders the window to a PNG. Otherwise it runs one dialog per session, guarded by a named mutex.
 * The install button hands work to a background task that closes running copies, waits until no
 * process holds files under Target, extracts into a new staging folder beside Target, then commits
 * file by file with backups so a failure restores the old tree. Afterwards it writes shortcuts, a
 * URL protocol and an uninstall entry, and the same button becomes the finish action.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
[assembly:AssemblyVersion("0.19.86.0")]
[assembly:AssemblyFileVersion("0.19.86.0")]
[assembly:AssemblyTitle("Uppsetning Mitt Mail")]
[assembly:AssemblyCompany("Exemplar Software")]
[assembly:AssemblyProduct("Mitt Mail")]
/// <summary>
/// The form is both the UI and the owner of static install steps; only Install, Report, ShowFinish
/// and Finish need the instance.
/// </summary>
class Setup:Form{
 /// <summary>
 /// Relative path under HKLM where the uninstall entry is written at the end of a successful
 /// install.
 /// </summary>
 const string Key=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MittMail";
 /// <summary>
 /// An environment variable overrides the default folder; every step (process matching, staging,
 /// commit, shortcuts, registry) derives its paths from this one value.
 /// </summary>
 static readonly string Target=Environment.GetEnvironmentVariable("MITT_MAIL_INSTALL_DIR")??@"C:\Program Files\Mitt Mail";
 Button install;CheckBox desktop,launch,pinTaskbar,pinStart;Label status;ProgressBar progress;
 /// <summary>
 /// Callback shape for EnumWindows; returning true keeps enumeration going, so the handler below
 /// returns true on every path.
 /// </summary>
 delegate bool EnumWindow(IntPtr window,IntPtr parameter);
 [DllImport("user32.dll")]static extern bool EnumWindows(EnumWindow callback,IntPtr parameter);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern int GetWindowText(IntPtr window,StringBuilder text,int count);
 [DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
 [DllImport("user32.dll")]static extern bool PostMessage(IntPtr window,uint message,IntPtr wParam,IntPtr lParam);
 [STAThread]static void Main(string[] args){
  if(args.Length>0&&args[0]=="--inspect"){
   // Each entry is rejected if its name contains ".." or is rooted, before anything is written;
   // the summary goes to the file named by the second argument.
   using(var archive=new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))){foreach(var entry in archive.Entries)if(entry.FullName.Contains("..")||Path.IsPathRooted(entry.FullName))throw new Exception("Óörugg færsla í safnskrá");File.WriteAllText(args[1],"Mitt Mail 0.19.86\nPayload entries: "+archive.Entries.Count+"\nInstall path: "+Target+"\nAll-users Program Files installation; per-user mail data retained.\n");}
   return;
  }
  // Visual styles come after --inspect, which shows nothing and so runs where no display is.
  Application.EnableVisualStyles();
  // The form is drawn first, then each child control is drawn again over it at its own position
  // shifted by 3 and 26 pixels, and the result is saved as PNG.
  if(args.Length==2&&args[0]=="--preview"){using(var form=new Setup())using(var preview=new Bitmap(form.Width,form.Height)){form.CreateControl();form.DrawToBitmap(preview,new Rectangle(0,0,form.Width,form.Height));foreach(Control control in form.Controls)control.DrawToBitmap(preview,new Rectangle(control.Left+3,control.Top+26,control.Width,control.Height));preview.Save(args[1],System.Drawing.Imaging.ImageFormat.Png);}return;}
  // The mutex lives in the Local namespace, so the single-instance rule applies per Windows
  // session; firstInstance tells whether this process created it.
  using(Mutex single=new Mutex(true,@"Local\MittMail-Setup",out bool firstInstance)){
   if(!firstInstance){MessageBox.Show("Uppsetning Mitt Mail er þegar opin. Notaðu þann uppsetningarglugga.","Mitt Mail");return;}
   // The finally releases the mutex even if the dialog throws, so a later run in the session can
   // start.
   try{Application.Run(new Setup());}finally{single.ReleaseMutex();}
  }
 }
 Setup(){
  Text="Uppsetning Mitt Mail";ClientSize=new Size(600,360);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  BackColor=Color.FromArgb(245,248,252);
  var logo=new PictureBox{Left=24,Top=22,Width=100,Height=100,SizeMode=PictureBoxSizeMode.Zoom};
  // GDI+ needs the source stream of a Bitmap kept open, so the image is copied into a new Bitmap
  // and the stream and first bitmap are disposed.
  using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))using(var image=new Bitmap(stream))logo.Image=new Bitmap(image);
  Controls.Add(logo);
  Controls.Add(new Label{Left=145,Top=30,Width=420,Height=40,Text="Mitt Mail",Font=new Font("Segoe UI",23,FontStyle.Bold),ForeColor=Color.FromArgb(8,49,78)});
  Controls.Add(new Label{Left=148,Top=77,Width=420,Height=45,Text="Pósturinn þinn með útsýni til sjávar.\nÚtgáfa fyrir Windows · 0.19.86",Font=new Font("Segoe UI",10)});
  Controls.Add(new Label{Left=28,Top=143,Width=540,Height=55,Text="Inniheldur póstforritið og Python-keyrsluumhverfi. Notar innbyggðan WebView2-lesglugga.\nSett upp fyrir alla Windows-notendur. Hver notandi tengir eigin póstreikning.",Font=new Font("Segoe UI",10)});
  Controls.Add(new Label{Left=28,Top=204,Width=540,Height=18,Text="Setja upp í:",Font=new Font("Segoe UI",9)});Controls.Add(new TextBox{Left=28,Top=225,Width=540,Height=23,Text=Target,ReadOnly=true,Font=new Font("Segoe UI",9)});
  desktop=new CheckBox{Left=28,Top=255,Width=300,Text="Búa til flýtileið á skjáborði allra notenda",Checked=true};Controls.Add(desktop);
  progress=new ProgressBar{Left=28,Top=278,Width=540,Height=7,Visible=false,Style=ProgressBarStyle.Marquee};Controls.Add(progress);
  status=new Label{Left=28,Top=290,Width=380,Height=50,Text="Stjórnandaréttindi þarf til að setja upp í Program Files."};Controls.Add(status);
  install=new Button{Left=432,Top=294,Width=140,Height=40,Text="Setja upp Mitt Mail"};install.Click+=Install;Controls.Add(install);
 }
 /// <summary>
 /// Recurses through every subdirectory, including the starting path itself, and stops at the first
 /// reparse point so the commit never writes through a linked folder.
 /// </summary>
 static void CheckTree(string path){
  if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Uppsetningin inniheldur tengda möppu. Fjarlægðu tengilinn áður en þú uppfærir.");
  foreach(var directory in Directory.GetDirectories(path))CheckTree(directory);
 }
 /// <summary>
 /// True when a process with the listed name runs from Target or from the per-user Programs folder;
 /// processes whose module cannot be read (for example access denied) are skipped by the empty
 /// catch.
 /// </summary>
 static bool Running(){
  foreach(var process in Process.GetProcessesByName("MittMail")){
   using(process){
    try{if(string.Equals(Path.GetDirectoryName(process.MainModule.FileName),Target,StringComparison.OrdinalIgnoreCase)||string.Equals(Path.GetDirectoryName(process.MainModule.FileName),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Mitt Mail"),StringComparison.OrdinalIgnoreCase))return true;}catch{}
   }
  }
  return false;
 }
 /// <summary>
 /// Two passes: first asks matching windows in this session to close, then polls Running up to 20
 /// times at 500 ms (about 10 seconds) before forcing the rest in StopInstalledProcesses.
 /// </summary>
 static void CloseForUpdate(){
  int session=Process.GetCurrentProcess().SessionId;
  EnumWindows(delegate(IntPtr window,IntPtr unused){
   // Only titles equal to the product name or starting with it followed by an em dash or a hyphen
   // are considered; any other window is skipped by returning true.
   StringBuilder title=new StringBuilder(512);GetWindowText(window,title,title.Capacity);string name=title.ToString();if(name!="Mitt Mail"&&!name.StartsWith("Mitt Mail — ")&&!name.StartsWith("Mitt Mail - "))return true;
   uint process;GetWindowThreadProcessId(window,out process);
   // A window owned by Target's executable gets message 0x0010 directly; otherwise the owner's
   // command line is read through WMI and the regex takes a quoted or bare profile path after the
   // data-dir or profile switch, and the window is posted only when that profile folder has one of
   // two names and its parent folder carries the product name.
   try{using(Process owner=Process.GetProcessById((int)process)){if(owner.SessionId!=session)return true;string executable=owner.MainModule.FileName;if(string.Equals(executable,Path.Combine(Target,"MittMail.exe"),StringComparison.OrdinalIgnoreCase)){PostMessage(window,0x0010,IntPtr.Zero,IntPtr.Zero);return true;}}using(ManagementObjectSearcher searcher=new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId="+process))using(ManagementObjectCollection commands=searcher.Get())foreach(ManagementObject command in commands){string line=Convert.ToString(command["CommandLine"]);Match match=Regex.Match(line,@"(?:--user-data-dir=|-profile\s+)(?:""([^""]+)""|(\S+))");if(!match.Success)continue;string profile=Path.GetFullPath(match.Groups[1].Success?match.Groups[1].Value:match.Groups[2].Value).TrimEnd('\\');string profileName=Path.GetFileName(profile);if((profileName=="desktop-profile-brave"||profileName=="desktop-profile-firefox")&&Path.GetFileName(Path.GetDirectoryName(profile)).Equals("Mitt Mail",StringComparison.OrdinalIgnoreCase))PostMessage(window,0x0010,IntPtr.Zero,IntPtr.Zero);}}catch{}
   return true;
  },IntPtr.Zero);
  for(int i=0;i<20&&Running();i++)Thread.Sleep(500);
  StopInstalledProcesses();
 }
 /// <summary>
 /// Kills, within this session, every process whose image lies under either install folder, plus
 /// listed browser processes whose profile folder belongs to the program; afterwards Running
 /// decides whether the install can go on.
 /// </summary>
 static void StopInstalledProcesses(){
  int currentSession=Process.GetCurrentProcess().SessionId;
  string userTarget=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Mitt Mail");
  foreach(Process candidate in Process.GetProcesses()){
   using(candidate){
    try{
     // Only processes in this session are touched, and never the installer itself. The check after the
     // loop then reports any copy that keeps running elsewhere.
     if(candidate.Id==Process.GetCurrentProcess().Id||candidate.SessionId!=currentSession)continue;
     string executable=candidate.MainModule.FileName;
     // Appending the separator makes the prefix match only files inside the folder, so a sibling
     // such as "<Target>.previous-x\a.exe" does not count.
     bool bundled=executable.StartsWith(Target+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||executable.StartsWith(userTarget+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
      if(!bundled){
       string file=Path.GetFileName(executable).ToLowerInvariant();
       if(file!="brave.exe"&&file!="chrome.exe"&&file!="msedge.exe"&&file!="firefox.exe"&&file!="vivaldi.exe"&&file!="opera.exe")continue;
       using(ManagementObjectSearcher searcher=new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId="+candidate.Id))
       using(ManagementObjectCollection commands=searcher.Get())
       foreach(ManagementObject command in commands){
        string line=Convert.ToString(command["CommandLine"]);
        Match match=Regex.Match(line,@"(?:--user-data-dir=|-profile\s+)(?:""([^""]+)""|(\S+))");
        if(!match.Success)continue;
        string profile=Path.GetFullPath(match.Groups[1].Success?match.Groups[1].Value:match.Groups[2].Value).TrimEnd('\\');
        string name=Path.GetFileName(profile);
        // This check also accepts a plain "desktop-profile" folder, which CloseForUpdate does not
        // post to, so such processes are only stopped here.
        bundled=(name=="desktop-profile-brave"||name=="desktop-profile-firefox"||name=="desktop-profile")&&Path.GetFileName(Path.GetDirectoryName(profile)).Equals("Mitt Mail",StringComparison.OrdinalIgnoreCase);
       }
      }
      // Kill is followed by a wait of up to 5 seconds so the image file is released before the
      // next check.
      if(bundled&&!candidate.HasExited){candidate.Kill();candidate.WaitForExit(5000);}
    }catch{}
   }
  }
  // Running looks only at processes with the listed name in any session, so a copy left in another
  // session ends the install with this error.
  if(Running())throw new Exception("Ekki tókst að stöðva eldri Mitt Mail-keyrslu. Lokaðu henni í annarri Windows-lotu ef hún er opin þar og reyndu aftur.");
 }
 /// <summary>
 /// BeginInvoke moves the label update to the UI thread because callers run inside Task.Run; the
 /// IsDisposed check skips the update once the form is gone.
 /// </summary>
 void Report(string text){if(!IsDisposed)BeginInvoke((Action)(()=>status.Text=text));}
 /// <summary>
 /// Lists every process, from any session, whose image lies under Target as "name (id)"; an empty
 /// string means nothing holds the files.
 /// </summary>
 static string LockedProcesses(){
  List<string> names=new List<string>();
  foreach(Process process in Process.GetProcesses()){
   using(process){
    try{string executable=process.MainModule.FileName;if(executable.StartsWith(Target+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))names.Add(process.ProcessName+" ("+process.Id+")");}catch{}
   }
  }
  return string.Join(", ",names.ToArray());
 }
 static void WaitForFiles(){
  // Polls up to 120 times at 500 ms, about one minute, and the error lists the processes still
  // found.
  for(int i=0;i<120;i++){if(string.IsNullOrEmpty(LockedProcesses()))return;Thread.Sleep(500);}
  throw new Exception("Skrár Mitt Mail eru enn í notkun: "+LockedProcesses()+". Lokaðu eldri Mitt Mail-gluggum og reyndu aftur. Vistaður póstur helst óbreyttur.");
 }
 static void MoveWithRetry(string source,string destination){
  // Retries only on IOException, 40 attempts with 250 ms pauses (about 10 seconds); other
  // exceptions pass straight through.
  for(int attempt=0;;attempt++)try{Directory.Move(source,destination);return;}catch(IOException){if(attempt>=39)throw;Thread.Sleep(250);}
 }
 static bool SameFile(string first,string second){
  // A missing destination or a length difference settles it without hashing; only equal-length
  // files are read in full.
  if(!File.Exists(second)||new FileInfo(first).Length!=new FileInfo(second).Length)return false;
  // One SHA256 instance hashes both streams in turn; ComputeHash finishes each hash, so the second
  // call starts fresh.
  using(SHA256 hash=SHA256.Create())using(FileStream a=File.OpenRead(first))using(FileStream b=File.OpenRead(second))return Convert.ToBase64String(hash.ComputeHash(a))==Convert.ToBase64String(hash.ComputeHash(b));
 }
 static void MoveFileWithRetry(string source,string destination){
  // Same 40-attempt loop as MoveWithRetry, but the last failure is wrapped with both paths and the
  // processes still holding Target.
  for(int attempt=0;;attempt++)try{File.Move(source,destination);return;}catch(IOException error){if(attempt>=39)throw new IOException("Ekki tókst að færa skrá: "+source+"\nÍ: "+destination+"\nKeyrandi Mitt Mail-ferlar: "+LockedProcesses(),error);Thread.Sleep(250);}
 }
 /// <summary>
 /// Moves every staged file into Target, first moving any different file it replaces into backup
 /// under the same relative path; added and backedUp record each step so the catch can undo exactly
 /// what was done.
 /// </summary>
 static void CommitFiles(string stage,string backup){
  // created records whether Target existed before, so the rollback removes the folder only if this
  // call made it.
  bool created=!Directory.Exists(Target);Directory.CreateDirectory(Target);Directory.CreateDirectory(backup);
  var added=new List<string>();var backedUp=new HashSet<string>();string relative,destination,original;
  try{
   foreach(string source in Directory.GetFiles(stage,"*",SearchOption.AllDirectories)){
    // relative drops the staging prefix and its separator, e.g. "X:\P\App.installing-1\bin\a.dll"
    // gives "bin\a.dll", which maps to Target\bin\a.dll and backup\bin\a.dll.
    relative=source.Substring(stage.Length+1);destination=Path.Combine(Target,relative);original=Path.Combine(backup,relative);
    // Identical files stay in stage and are left out of added, so the rollback never touches them.
    if(SameFile(source,destination))continue;
    Directory.CreateDirectory(Path.GetDirectoryName(destination));bool existed=File.Exists(destination);
    if(existed){Directory.CreateDirectory(Path.GetDirectoryName(original));MoveFileWithRetry(destination,original);backedUp.Add(relative);}
    // The name is added before the move, so a file whose move fails is still cleaned up and its
    // backup restored.
    added.Add(relative);MoveFileWithRetry(source,destination);
   }
  }catch(Exception error){
   // The undo runs newest-first, and each step deletes the new file before moving the original
   // back. A Target that this commit created goes too, so a retry doesn't find a folder without
   // the marker. If the restore itself fails, the error names the backup folder, because that
   // folder then holds the only copy of the old files.
   try{added.Reverse();foreach(string item in added){destination=Path.Combine(Target,item);original=Path.Combine(backup,item);if(File.Exists(destination))File.Delete(destination);if(backedUp.Contains(item))MoveFileWithRetry(original,destination);}if(created)Directory.Delete(Target,true);}
   catch(Exception restoreError){throw new IOException("Uppsetning mistókst og ekki tókst að endurheimta allar skrár. Afrit eldri útgáfu er í "+backup+"\n"+error.Message+"\n"+restoreError.Message,restoreError);}
   // Rethrows the original error once the restore has succeeded.
   throw;
  }
 }
 static void Link(string path){
  // WScript.Shell is created by ProgID and used late-bound through dynamic; CreateShortcut loads
  // an existing .lnk or starts a new one, and Save overwrites the file.
  dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic shortcut=shell.CreateShortcut(path);
  shortcut.TargetPath=Path.Combine(Target,"MittMail.exe");shortcut.WorkingDirectory=Target;shortcut.IconLocation=Path.Combine(Target,"MittMail.exe")+",0";
  shortcut.Description="Mitt Mail";shortcut.Save();ShellIdentity.Shortcut(path);
 }
 /// <summary>
 /// Only a shortcut whose target is the per-user executable is rewritten to point at Target; a
 /// missing file or any other target is left alone.
 /// </summary>
 static void RetargetLegacyShortcut(string path){
  if(!File.Exists(path))return;
  object shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
  dynamic shortcut=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{path});
  string target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Mitt Mail","MittMail.exe");
   if(string.Equals(Convert.ToString(shortcut.TargetPath),target,StringComparison.OrdinalIgnoreCase))Link(path);
 }
 /// <summary>
 /// The checkbox value is read on the UI thread before Task.Run, because controls must not be read
 /// from the background task.
 /// </summary>
 async void Install(object sender,EventArgs e){
  install.Enabled=false;desktop.Enabled=false;bool addDesktop=desktop.Checked;status.Text="Loka Mitt Mail ef það er í gangi og set upp…";progress.Visible=true;
  try{
   await System.Threading.Tasks.Task.Run(delegate(){
    Report("Bíð eftir að Mitt Mail lokist…");CloseForUpdate();Report("Bíð eftir að Windows losi forritsskrár…");WaitForFiles();
    // An existing Target must carry the marker file and must not itself be a reparse point;
    // otherwise nothing is staged or replaced.
    if(Directory.Exists(Target)&&(!File.Exists(Path.Combine(Target,".mitt-mail-install"))||(File.GetAttributes(Target)&FileAttributes.ReparsePoint)!=0))throw new Exception("Áfangamappan er þegar til en inniheldur ekki skráða Mitt Mail-uppsetningu. Endurnefndu hana áður en þú setur upp.");
    if(Directory.Exists(Target))CheckTree(Target);
    string parent=Path.GetDirectoryName(Target);Directory.CreateDirectory(parent);
    // The staging folder sits in Target's parent with a random suffix, so each attempt gets an
    // empty folder on the same volume as Target.
    string stage=Path.Combine(parent,"Mitt Mail.installing-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);string backup=null;
    try{
     using(var archive=new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))){
      // done++ reports the old value, so updates appear at entries 1, 16, 31 and so on; each
      // resolved path must stay under the staging folder plus a separator, so an entry like "..\x"
      // is rejected.
      int done=0;foreach(ZipArchiveEntry entry in archive.Entries){if(done++%15==0)Report("Afþjappa skrám… "+done+" / "+archive.Entries.Count);string resolved=Path.GetFullPath(Path.Combine(stage,entry.FullName));if(!resolved.StartsWith(stage+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Ógild slóð í safnskrá.");Directory.CreateDirectory(Path.GetDirectoryName(resolved));entry.ExtractToFile(resolved);}
     }
     // The marker is written into stage so the commit places it in Target; WaitForFiles runs again
     // right before anything in Target is moved.
     File.WriteAllText(Path.Combine(stage,".mitt-mail-install"),"Mitt Mail 0.19.86");Report("Set inn uppfærsluna…");WaitForFiles();
     backup=Target+".previous-"+Guid.NewGuid().ToString("N");
     // The backup is deleted only after a full commit; a folder that cannot be removed is left in
     // place and does not fail the install.
     CommitFiles(stage,backup);if(backup!=null)try{Directory.Delete(backup,true);}catch(IOException){}catch(UnauthorizedAccessException){}
    }finally{if(Directory.Exists(stage))try{Directory.Delete(stage,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
    string common=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"Mitt Mail");Directory.CreateDirectory(common);Link(Path.Combine(common,"Mitt Mail.lnk"));
    if(addDesktop){Link(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),"Mitt Mail.lnk"));}
    RetargetLegacyShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Mitt Mail","Mitt Mail.lnk"));
    RetargetLegacyShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Mitt Mail.lnk"));
    using(var protocol=Registry.LocalMachine.CreateSubKey(@"Software\Classes\mittmail")){protocol.SetValue("","URL:Mitt Mail account setup");protocol.SetValue("URL Protocol","");}
    using(var protocolIcon=Registry.LocalMachine.CreateSubKey(@"Software\Classes\mittmail\DefaultIcon"))protocolIcon.SetValue("",Path.Combine(Target,"MittMail.exe")+",0");
    // The quoted %1 hands the whole URL to the executable as one argument.
    using(var protocolCommand=Registry.LocalMachine.CreateSubKey(@"Software\Classes\mittmail\shell\open\command"))protocolCommand.SetValue("","\""+Path.Combine(Target,"MittMail.exe")+"\" \"%1\"");
    using(var key=Registry.LocalMachine.CreateSubKey(Key)){
     key.SetValue("DisplayName","Mitt Mail");key.SetValue("DisplayVersion","0.19.86");key.SetValue("Publisher","Exemplar Software");key.SetValue("InstallLocation",Target);key.SetValue("DisplayIcon",Path.Combine(Target,"MittMail.exe"));key.SetValue("UninstallString","\""+Path.Combine(Target,"Uninstall.exe")+"\" --uninstall");key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
    }
   });
   // After the await, execution is back on the UI thread, so ShowFinish may change controls
   // directly.
   ShowFinish();
  }catch(Exception error){progress.Visible=false;status.Text="Uppsetningu lauk ekki.";MessageBox.Show(error.ToString(),"Uppsetning Mitt Mail",MessageBoxButtons.OK,MessageBoxIcon.Information);install.Enabled=true;desktop.Enabled=true;}
 }
 void ShowFinish(){
  progress.Visible=false;desktop.Visible=false;ClientSize=new Size(600,465);
  launch=new CheckBox{Left=28,Top=257,Width=520,Text="Opna Mitt Mail þegar uppsetningu lýkur",Checked=true};Controls.Add(launch);
  pinTaskbar=new CheckBox{Left=28,Top=286,Width=520,Text="Festa á verkefnastiku — sýna flýtileið og leiðbeiningar"};Controls.Add(pinTaskbar);
  pinStart=new CheckBox{Left=28,Top=315,Width=520,Text="Festa í Start — sýna flýtileið og leiðbeiningar"};Controls.Add(pinStart);
  // Install is removed from Click before Finish is added, so the next press only runs the finish
  // steps.
  status.Top=351;status.Width=535;status.Height=48;status.Text="Uppsetningu lokið. Flýtileiðin notar Mitt Mail-lógóið. Festing er staðfest í Windows-valmyndinni. Vistaður póstur helst.";install.Top=408;install.Text="Ljúka";install.Enabled=true;install.Click-=Install;install.Click+=Finish;
 }
 void Finish(object sender,EventArgs e){
  try{
   if(pinTaskbar.Checked||pinStart.Checked){
    string shortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"Mitt Mail","Mitt Mail.lnk");
    // Explorer opens with the all-users shortcut selected, so the instructions below refer to that
    // selected item.
    Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+shortcut+"\"") {UseShellExecute=true});
    string instructions="Hægrismelltu á valda Mitt Mail-flýtileiðina með Mitt Mail-merkinu. Veldu Sýna fleiri valkosti ef þarf.\n\n";
    if(pinTaskbar.Checked)instructions+="• Veldu Festa á verkefnastiku (Pin to taskbar).\n";
    if(pinStart.Checked)instructions+="• Veldu Festa í Start (Pin to Start).\n";
    instructions+="\nEf valkosturinn sést ekki: leitaðu að Mitt Mail í Start, hægrismelltu og veldu festingu þar. Windows sér um sjálfa festinguna.";
    MessageBox.Show(instructions,"Festa Mitt Mail",MessageBoxButtons.OK,MessageBoxIcon.Information);
   }
   // The program is started through explorer.exe rather than directly.
   if(launch.Checked)Process.Start(new ProcessStartInfo("explorer.exe","\""+Path.Combine(Target,"MittMail.exe")+"\"") {UseShellExecute=true});
   // Close runs only when every chosen action started; if one throws, the message appears and the
   // form stays open.
   Close();
  }catch(Exception error){MessageBox.Show("Uppsetningin tókst, en ekki tókst að opna valda aðgerð: "+error.Message,"Mitt Mail");}
 }
}
