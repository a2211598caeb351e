/*
 * Appends timestamped lines to kasa.log in DataDir, or passes each message to Sink when one is
 * set. Past 1 MiB the file is copied to kasa.log.1, replacing the older copy, and restarted. All
 * errors are swallowed.
 */
using System;
using System.IO;

namespace DorreVel.Kasa {
  static class Log {
    static readonly object Gate = new object();
    public static Action<string> Sink = null;

    public static void Write(string message) {
      if(Sink!=null) { Sink(message); return; }
      try {
        lock(Gate) {
          AppInfo.EnsureDataDir();
          var file = Path.Combine(AppInfo.DataDir,"kasa.log");
          if(File.Exists(file) && new FileInfo(file).Length>1048576) { File.Copy(file,file+".1",true); File.Delete(file); }
          File.AppendAllText(file,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"  "+message+Environment.NewLine);
        }
      } catch {}
    }
  }
}
