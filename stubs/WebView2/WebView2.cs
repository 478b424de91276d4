// Stands in for Microsoft's WebView2 WinForms control (Microsoft.Web.WebView2.WinForms) off Windows:
// it shows a page's title, its text and its links, and a click on a link does what the page asks.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
 public class WebView2:Control{
  readonly FlowLayoutPanel page=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(24)};
  public WebView2(){Controls.Add(page);}
  public CoreWebView2 CoreWebView2{get;private set;}
  /// <summary>
  /// Source is read-only here; in WebView2, setting it navigates.
  /// </summary>
  public Uri Source{get;private set;}
  public Color DefaultBackgroundColor{get{return page.BackColor;}set{page.BackColor=value;}}
  /// <summary>
  /// A later call with another environment is ignored here; WebView2 throws.
  /// </summary>
  public Task EnsureCoreWebView2Async(CoreWebView2Environment environment=null){if(CoreWebView2==null)CoreWebView2=new CoreWebView2(environment??new CoreWebView2Environment(),this);return Task.FromResult(0);}
  internal void Show(Uri address,string title,string html){
   Source=address;page.Controls.Clear();
   Color ink=page.BackColor.GetBrightness()<0.5?Color.White:Color.Black;int width=Math.Max(200,ClientSize.Width-60);
   page.Controls.Add(new Label{Text=title,AutoSize=true,ForeColor=ink,Font=new Font(Font.FontFamily,16,FontStyle.Bold)});
   string body=Regex.Replace(html,"<(script|style|title)[^>]*>.*?</\\1>","",RegexOptions.Singleline|RegexOptions.IgnoreCase);
   page.Controls.Add(new Label{Text=Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(body,"<[^>]*>"," ")),"\\s+"," ").Trim(),AutoSize=true,MaximumSize=new Size(width,0),ForeColor=ink});
   foreach(Match a in Regex.Matches(body,"<a\\s([^>]*)>(.*?)</a>",RegexOptions.Singleline|RegexOptions.IgnoreCase)){
    Match href=Regex.Match(a.Groups[1].Value,"href\\s*=\\s*\"([^\"]*)\"",RegexOptions.IgnoreCase);Uri target;
    if(!href.Success||!Uri.TryCreate(address,WebUtility.HtmlDecode(href.Groups[1].Value),out target))continue;
    bool newWindow=Regex.IsMatch(a.Groups[1].Value,"target\\s*=\\s*\"_blank\"",RegexOptions.IgnoreCase);
    var link=new LinkLabel{Text=WebUtility.HtmlDecode(Regex.Replace(a.Groups[2].Value,"<[^>]*>","")).Trim(),AutoSize=true,LinkColor=Color.DeepSkyBlue};
    link.LinkClicked+=delegate{CoreWebView2.Click(target,newWindow);};
    page.Controls.Add(link);
   }
  }
 }
}
