/*
 * Two windows that host WebView2 on the shared environment. ToolDialog loads the local UI in
 * dialog mode for the about or device settings view. It forwards JSON messages from local pages to
 * the owner's HandleUiMessage and receives replies through Post. ChildBrowser shows a server page,
 * keeping navigation inside only for URLs that the isServer callback accepts and sending the rest
 * to the shell.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DorreVel.Kasa {
  sealed class ToolDialog:Form {
    readonly MainForm owner;
    readonly WebView2 web=new WebView2 {Dock=DockStyle.Fill};
    public readonly string View;

    public ToolDialog(MainForm owner,string view) {
      this.owner=owner; View=view;
      Text=(view=="about"?"Hakkında":"Cihaz Ayarları")+" — "+AppInfo.Brand;
      Icon=owner.Icon;
      BackColor=Browser.Night;
      FormBorderStyle=FormBorderStyle.FixedDialog;
      MaximizeBox=MinimizeBox=false;
      ShowInTaskbar=false;
      StartPosition=FormStartPosition.CenterParent;
      // The height is capped to the working area less 60 scaled pixels. At 96 DPI with an 1000
      // pixel tall working area, the settings view gets min(1060, 940) = 940.
      ClientSize=new Size(Browser.Scale(owner,560),Math.Min(Browser.Scale(owner,view=="about"?720:1060),Screen.FromControl(owner).WorkingArea.Height-Browser.Scale(owner,60)));
      web.DefaultBackgroundColor=Browser.Night;
      Controls.Add(web);
    }

    protected override async void OnShown(EventArgs e) {
      base.OnShown(e);
      try {
        // Any failure while starting the web view is logged, and the dialog then closes.
        await web.EnsureCoreWebView2Async(Browser.Env);
        var core=web.CoreWebView2;
        Browser.Configure(core);
        core.WebMessageReceived+=async delegate(object s,CoreWebView2WebMessageReceivedEventArgs args) {
          // Messages from pages outside the local host are ignored, as are bodies that do not
          // parse as a JSON object.
          if(!Browser.IsLocal(args.Source)) return;
          var state=Json.ParseObject(args.WebMessageAsJson);
          if(state!=null) await owner.HandleUiMessage(state,this);
        };
        // Navigation that is not local is cancelled and opened in the shell instead.
        core.NavigationStarting+=delegate(object s,CoreWebView2NavigationStartingEventArgs args) { if(Browser.IsLocal(args.Uri)) return; args.Cancel=true; Browser.OpenExternal(args.Uri); };
        core.NewWindowRequested+=delegate(object s,CoreWebView2NewWindowRequestedEventArgs args) { args.Handled=true; Browser.OpenExternal(args.Uri); };
        core.Navigate(AppInfo.UiOrigin+"/index.html?mode=dialog");
      } catch(Exception error) { Log.Write("Pencere açılamadı: "+error); Close(); }
    }

    /// <summary>
    /// Does nothing before the web view exists or after disposal, so a state posted at those times
    /// is dropped.
    /// </summary>
    public void Post(object state) { if(!IsDisposed && web.CoreWebView2!=null) web.CoreWebView2.PostWebMessageAsJson(Json.Stringify(state)); }

    protected override bool ProcessCmdKey(ref Message msg,Keys keyData) {
      // Escape closes the dialog before the web page sees the key.
      if(keyData==Keys.Escape) { Close(); return true; }
      return base.ProcessCmdKey(ref msg,keyData);
    }
  }

  sealed class ChildBrowser:Form {
    readonly string url;
    readonly Func<string,bool> isServer;
    readonly WebView2 web=new WebView2 {Dock=DockStyle.Fill};

    public ChildBrowser(Form owner,string url,Func<string,bool> isServer) {
      this.url=url; this.isServer=isServer;
      Text=AppInfo.Brand; Icon=owner.Icon;
      BackColor=Browser.Night;
      StartPosition=FormStartPosition.CenterParent;
      Size=new Size(Browser.Scale(owner,1180),Browser.Scale(owner,800));
      web.DefaultBackgroundColor=Browser.Night;
      Controls.Add(web);
    }

    protected override async void OnShown(EventArgs e) {
      base.OnShown(e);
      try {
        await web.EnsureCoreWebView2Async(Browser.Env);
        var core=web.CoreWebView2;
        Browser.Configure(core);
        core.NavigationStarting+=delegate(object s,CoreWebView2NavigationStartingEventArgs args) { if(isServer(args.Uri)) return; args.Cancel=true; Browser.OpenExternal(args.Uri); };
        // Pop-ups to server URLs replace the current page in this window instead of opening a new
        // one.
        core.NewWindowRequested+=delegate(object s,CoreWebView2NewWindowRequestedEventArgs args) { args.Handled=true; if(isServer(args.Uri)) core.Navigate(args.Uri); else Browser.OpenExternal(args.Uri); };
        core.DocumentTitleChanged+=delegate { Text=(String.IsNullOrWhiteSpace(core.DocumentTitle)?"":core.DocumentTitle+" — ")+AppInfo.Brand; };
        // A window.close from the page closes the form.
        core.WindowCloseRequested+=delegate { Close(); };
        core.Navigate(url);
      } catch(Exception error) { Log.Write("Yeni pencere açılamadı: "+error); Close(); }
    }
  }
}
