/*
 * Builds one shared WebView2 environment and applies the same settings and navigation guards to
 * each web view. CreateEnvironmentAsync must run first: it stores Env, which the windows pass to
 * EnsureCoreWebView2Async, and it points the loader at the unpacked native folder when one exists.
 * Configure maps the UI host to the unpacked UI folder, trims context menus and denies
 * notification prompts. IsLocal and OpenExternal let callers keep local pages inside the window
 * and hand other links to the shell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DorreVel.Kasa {
  static class Browser {
    public static readonly Color Night = Color.FromArgb(8,19,30);

    public static CoreWebView2Environment Env;

    /// <summary>
    /// These flags let audio play without a click and keep timers and rendering running while the
    /// window is hidden or covered.
    /// </summary>
    const string Arguments = "--autoplay-policy=no-user-gesture-required "
                           + "--disable-features=CalculateNativeWinOcclusion "
                           + "--disable-background-timer-throttling "
                           + "--disable-renderer-backgrounding "
                           + "--disable-backgrounding-occluded-windows";

    public static async Task<CoreWebView2Environment> CreateEnvironmentAsync() {
      // ARM64 is read from the environment variable rather than from process bitness. The result
      // names the native subfolder, for example "win-x64" for a 64-bit process on an x64 machine.
      string arch=(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")??"").ToUpperInvariant()=="ARM64"?"win-arm64":(Environment.Is64BitProcess?"win-x64":"win-x86");
      AppInfo.EnsureDataDir();
      string loaderDir=Embedded.LoaderDir(arch);
      if(loaderDir!=null) CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir);
      var options=new CoreWebView2EnvironmentOptions(Arguments,null,null,false,null) {Language="tr-TR"};
      // The user data folder sits under DataDir, so the profile's cookies and cache persist
      // between runs.
      Env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(AppInfo.DataDir,"WebView2"),options);
      return Env;
    }

    public static void Configure(CoreWebView2 core) {
      var settings=core.Settings;
      settings.AreDevToolsEnabled=false;
      settings.IsStatusBarEnabled=false;
      settings.AreHostObjectsAllowed=false;
      settings.IsPasswordAutosaveEnabled=false;
      settings.IsGeneralAutofillEnabled=false;
      settings.IsZoomControlEnabled=true;
      // With Deny, pages from other origins cannot load files served under the virtual host.
      core.SetVirtualHostNameToFolderMapping(AppInfo.UiHost,Embedded.UiDir,CoreWebView2HostResourceAccessKind.Deny);
      core.ContextMenuRequested+=FilterContextMenu;
      core.PermissionRequested+=delegate(object sender,CoreWebView2PermissionRequestedEventArgs e) {
        if(e.PermissionKind==CoreWebView2PermissionKind.Notifications) e.State=CoreWebView2PermissionState.Deny;
      };
    }

    static readonly HashSet<string> KeptMenuItems=new HashSet<string>(StringComparer.OrdinalIgnoreCase) {"cut","copy","paste","pasteAndMatchStyle","selectAll","undo","redo","emoji","copyLinkLocation","copyImage"};
    static void FilterContextMenu(object sender,CoreWebView2ContextMenuRequestedEventArgs e) {
      var items=e.MenuItems;
      // Walks backwards so that RemoveAt does not shift items still to be checked. Separators are
      // removed as well, so no dividers are left around the kept entries.
      for(int index=items.Count-1;index>=0;index--) if(items[index].Kind==CoreWebView2ContextMenuItemKind.Separator||!KeptMenuItems.Contains(items[index].Name)) items.RemoveAt(index);
      // When nothing is left, Handled suppresses the menu instead of showing an empty popup.
      if(items.Count==0) e.Handled=true;
    }

    /// <summary>
    /// The trailing slash is part of the test, so a URL whose host only begins with UiHost does not
    /// count as local. A null URL is not local.
    /// </summary>
    public static bool IsLocal(string url) { return (url??"").StartsWith("https://"+AppInfo.UiHost+"/",StringComparison.OrdinalIgnoreCase); }

    public static void OpenExternal(string url) {
      Uri uri;
      if(!Uri.TryCreate(url,UriKind.Absolute,out uri)) return;
      string scheme=uri.Scheme.ToLowerInvariant();
      // Only these schemes are passed to the shell; any other scheme, such as file, is dropped
      // without a log entry.
      if(scheme!="http" && scheme!="https" && scheme!="mailto" && scheme!="tel" && scheme!="whatsapp") return;
      // Only the exception type is logged, not the URL.
      try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute=true }); } catch(Exception ex) { Log.Write("Harici bağlantı açılamadı: "+ex.GetType().Name); }
    }

    /// <summary>
    /// Converts 96-DPI pixels to device pixels, e.g. 560 at 144 DPI gives 840. The screen's DPI is
    /// read, which for this DPI-unaware program equals the control's DeviceDpi on Windows and,
    /// unlike DeviceDpi, exists under Mono too.
    /// </summary>
    public static int Scale(Control control,int value) { using(var screen=Graphics.FromHwnd(IntPtr.Zero)) return (int)Math.Round(value*screen.DpiX/96.0); }
  }
}
