/*
 * Serves files packed into the assembly as manifest resources. Resolve loads referenced libraries
 * from "lib/" resources on demand and caches them by name. RuntimeDir unpacks every "ui/" and
 * "native/" resource at most once per process into a folder named after the build. UiDir and
 * LoaderDir fall back to folders beside the executable when nothing was unpacked or unpacking
 * failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DorreVel.Kasa {
  static class Embedded {
    static readonly Assembly Self=typeof(Embedded).Assembly;
    public static Assembly Resolve(object sender,ResolveEventArgs args) {
      string name=new AssemblyName(args.Name).Name;
      // Under the lock, a name already loaded is returned from the cache, so the same library is
      // not loaded from bytes a second time. A missing resource returns null, which leaves
      // resolution to other handlers.
      lock(Loaded) {
        Assembly assembly;
        if(Loaded.TryGetValue(name,out assembly)) return assembly;
        using(Stream stream=Self.GetManifestResourceStream("lib/"+name+".dll")) {
          if(stream==null) return null;
          byte[] raw=new byte[stream.Length];
          int read=0;
          while(read<raw.Length) read+=stream.Read(raw,read,raw.Length-read);
          Assembly loaded=Assembly.Load(raw);
          Loaded[name]=loaded;
          return loaded;
        }
      }
    }
    static readonly Dictionary<string,Assembly> Loaded=new Dictionary<string,Assembly>(StringComparer.OrdinalIgnoreCase);

    static string runtimeDir;
    static bool prepared;

    static string RuntimeDir { get {
      // prepared is set before unpacking, so a failed unpack is not retried and later calls get
      // null and use the fallback folders.
      if(prepared) return runtimeDir;
      prepared=true;
      try { runtimeDir=Unpack(); } catch(Exception error) { Log.Write("Uygulama dosyaları hazırlanamadı: "+error.GetType().Name); runtimeDir=null; }
      return runtimeDir;
    } }

    static string Unpack() {
      string[] keys=Self.GetManifestResourceNames().Where(n=>n.StartsWith("ui/") || n.StartsWith("native/")).ToArray();
      if(keys.Length==0) return null;
      // The folder is named after the version plus the first 8 hex digits of the module version
      // id. A build that keeps the same version number but has a different id therefore gets its
      // own folder.
      string folder=AppInfo.Version+"-"+Self.ManifestModule.ModuleVersionId.ToString("N").Substring(0,8);
      string root=Path.Combine(AppInfo.DataDir,"runtime"),dir=Path.Combine(root,folder),ready=Path.Combine(dir,".ready");
      // The .ready marker is written only after every file has been copied, so an unpack cut short
      // is redone on the next start.
      if(File.Exists(ready)) return dir;
      foreach(string key in keys) { string file=Path.Combine(dir,key.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(file)); using(Stream input=Self.GetManifestResourceStream(key)) using(var output=File.Create(file)) input.CopyTo(output); }
      File.WriteAllText(ready,folder);
      // Every other folder under runtime is deleted. Folders that are locked or denied are skipped
      // and tried again on a later unpack.
      foreach(string old in Directory.GetDirectories(root)) if(!String.Equals(old,dir,StringComparison.OrdinalIgnoreCase)) { try { Directory.Delete(old,true); } catch(IOException) {} catch(UnauthorizedAccessException) {} }
      return dir;
    }

    public static string UiDir { get { return RuntimeDir==null?Path.Combine(AppInfo.AppDir,"ui"):Path.Combine(RuntimeDir,"ui"); } }

    public static string LoaderDir(string arch) {
      string dir=RuntimeDir!=null?Path.Combine(RuntimeDir,"native",arch):Path.Combine(AppInfo.AppDir,"runtimes",arch,"native");
      return File.Exists(Path.Combine(dir,"WebView2Loader.dll"))?dir:null;
    }
  }
}
