// Stands in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core), which needs Windows and Edge's
// runtime. Only what DesktopWindow calls: pages are fetched over plain HTTP and shown as text and
// links by the WebView2 control beside this file. There is no script engine.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
 public class WebView2RuntimeNotFoundException:Exception{}
 public class CoreWebView2EnvironmentOptions{public CoreWebView2EnvironmentOptions(string additionalBrowserArguments=null){}}
 public class CoreWebView2Environment{
  // One cookie store per environment, as every view of one profile shares its cookies.
  internal readonly CookieContainer Cookies=new CookieContainer();
  public static string GetAvailableBrowserVersionString(string browserExecutableFolder,CoreWebView2EnvironmentOptions options){return "stand-in";}
  public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null,CoreWebView2EnvironmentOptions options=null){return Task.FromResult(new CoreWebView2Environment());}
 }
 public class CoreWebView2Settings{public bool AreDefaultContextMenusEnabled{get;set;}public bool AreDevToolsEnabled{get;set;}public bool IsStatusBarEnabled{get;set;}}
 public class CoreWebView2NavigationStartingEventArgs:EventArgs{internal CoreWebView2NavigationStartingEventArgs(string uri){Uri=uri;}public string Uri{get;private set;}public bool Cancel{get;set;}}
 public class CoreWebView2Deferral{readonly Action complete;internal CoreWebView2Deferral(Action complete){this.complete=complete;}public void Complete(){complete();}}
 public class CoreWebView2NewWindowRequestedEventArgs:EventArgs{
  CoreWebView2Deferral deferral;
  internal CoreWebView2NewWindowRequestedEventArgs(string uri){Uri=uri;}
  public string Uri{get;private set;}public bool Handled{get;set;}public CoreWebView2 NewWindow{get;set;}
  public CoreWebView2Deferral GetDeferral(){return deferral=new CoreWebView2Deferral(Open);}
  // Without a deferral the request is settled as soon as the handlers return.
  internal void Raised(){if(deferral==null)Open();}
  void Open(){if(NewWindow!=null)NewWindow.Navigate(Uri);}
 }
 public class CoreWebView2{
  readonly CoreWebView2Environment environment;readonly WinForms.WebView2 view;
  internal CoreWebView2(CoreWebView2Environment environment,WinForms.WebView2 view){this.environment=environment;this.view=view;}
  public CoreWebView2Settings Settings{get;}=new CoreWebView2Settings();
  public string DocumentTitle{get;private set;}
  public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
  public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning disable 67 // raised by a page's window.close(), and the stand-in runs no script
  public event EventHandler<object> WindowCloseRequested;
#pragma warning restore 67
  public event EventHandler<object> DocumentTitleChanged;
  public Task<string> ExecuteScriptAsync(string javaScript){Console.WriteLine("ExecuteScript: "+javaScript);return Task.FromResult("null");}
  public void Navigate(string uri){var e=new CoreWebView2NavigationStartingEventArgs(uri);NavigationStarting?.Invoke(this,e);if(!e.Cancel)Load(new Uri(uri));}
  internal void Click(Uri link,bool newWindow){
   if(!newWindow){Navigate(link.AbsoluteUri);return;}
   var e=new CoreWebView2NewWindowRequestedEventArgs(link.AbsoluteUri);NewWindowRequested?.Invoke(this,e);e.Raised();
  }
  async void Load(Uri address){
   string html="";
   if(address.Scheme==Uri.UriSchemeHttp||address.Scheme==Uri.UriSchemeHttps){
    try{var page=await Task.Run(()=>Fetch(address));address=page.Item1;html=page.Item2;}
    catch(Exception ex){html="<title>"+address.Host+"</title>"+WebUtility.HtmlEncode(ex.Message);}
   }
   if(view.IsDisposed)return;
   DocumentTitle=WebUtility.HtmlDecode(Regex.Match(html,"<title>(.*?)</title>",RegexOptions.Singleline|RegexOptions.IgnoreCase).Groups[1].Value.Trim());
   view.Show(address,DocumentTitle,html);
   DocumentTitleChanged?.Invoke(this,null);
  }
  Tuple<Uri,string> Fetch(Uri address){
   // Redirects are followed by hand so the cookies of every hop, such as the session cookie that
   // /start sets before it redirects, reach the environment's store.
   for(int hop=0;;hop++){
    var request=(HttpWebRequest)WebRequest.Create(address);request.Proxy=null;request.AllowAutoRedirect=false;request.CookieContainer=environment.Cookies;request.Timeout=15000;
    HttpWebResponse response;
    try{response=(HttpWebResponse)request.GetResponse();}catch(WebException error) when(error.Response!=null){response=(HttpWebResponse)error.Response;}
    using(response){
     string location=response.Headers[HttpResponseHeader.Location];
     if((int)response.StatusCode/100==3&&location!=null&&hop<20){address=new Uri(address,location);continue;}
     using(var reader=new StreamReader(response.GetResponseStream()))return Tuple.Create(address,reader.ReadToEnd());
    }
   }
  }
 }
}
