/*
 * Holds the app's fixed identity, its update endpoints and its screen rules as constants. It also
 * has helpers that map a screen type to display names and pick the message for an unsupported
 * type. Other files read UiHost for the virtual host mapping, DataDir for the log, the WebView2
 * profile and the unpacked runtime files, and Platform and Version for request fields.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorreVel.Kasa {
  static class AppInfo {
    public const string Version = "1.0.10";
    public const string Name = "DorreVel Kasa";
    public const string Brand = "DorreVel";
    public const string Website = "https://www.dorrevel.com";
    /// <summary>
    /// Joins platform and version, giving "windows/1.0.10" with the values above.
    /// </summary>
    public static string ClientHeader { get { return Platform + "/" + Version; } }

    // Masaüstü uygulamasının web arayüzü yerel bir adresten yüklenir; gerçek dosyalar gömülü kaynaklardan çıkarılır.
    public const string UiHost = "app.dorrevel.local";
    public const string UiOrigin = "https://" + UiHost;

    public const string Platform = "windows";
    public const string UpdateBase = "https://dorrevel.com/download/windows/";
    public const string ReleaseFile = "release.json";
    public const string SignatureFile = "release.json.sig";
    public const string UpdatePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEFUlkEbkPzuvf1RQA1GFAy8v6uiAsMnBeJxUgeAr3bOjVFTl+meSUq4ejl9ZwMBir1Ubva3t4PzD4sADtJrq9A==";

    /// <summary>
    /// Only these three keys count as desktop screens. IsScreen, ScreenName and Title all check
    /// this map, so a null or unknown type falls back to "Ekran" or to the bare brand.
    /// </summary>
    public static readonly Dictionary<string,string> Screens = new Dictionary<string,string>{{"cashier","Kasa"},{"kitchen","Mutfak"},{"bar","Bar"}};
    static readonly string[] PhoneRoles = {"waiter","courier","cleaning","package"};

    public static bool IsScreen(string type) { return type!=null && Screens.ContainsKey(type); }
    public static string ScreenName(string type) { return IsScreen(type)?Screens[type]:"Ekran"; }
    public static string Title(string type) { return IsScreen(type)?Brand+" · "+Screens[type]:Brand; }

    public const string UnsupportedScreen = "Bu uygulama yalnız Kasa, Mutfak ve Bar ekranlarıyla çalışır.";
    public const string PhoneScreen = " Bu bağlantı telefon uygulaması içindir.";

    /// <summary>
    /// A type listed in PhoneRoles gets an extra sentence saying the link belongs to the phone app.
    /// A null type is turned into "", so IndexOf finds no match and only the base text is returned.
    /// </summary>
    public static string UnsupportedMessage(string type) { return UnsupportedScreen+(Array.IndexOf(PhoneRoles,type??"")>=0?PhoneScreen:""); }

    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorreVel","Kasa");
    public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so callers can call this before
    /// every write.
    /// </summary>
    public static void EnsureDataDir() { Directory.CreateDirectory(DataDir); }
  }
}
