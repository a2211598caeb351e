/*
 * Sends the device's requests to a restaurant server and turns every reply into an ApiResult. Pair
 * posts JSON to the pairing endpoint, while Verify and the print-job calls post form fields
 * carrying the token, platform and version. All of these go through Send, which parses the JSON
 * body and turns transport errors into a network result instead of throwing. Image fetches a
 * receipt logo synchronously with a size cap. One HttpClient serves every call, so its headers and
 * its 15 second timeout apply to each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DorreVel.Kasa {
  /// <summary>
  /// Outcome of one call: Ok comes from the reply's "ok" field, Network marks a transport failure,
  /// and Code and Message carry either the server's code or a local one.
  /// </summary>
  sealed class ApiResult {
    public bool Ok;
    public bool Network;
    public int Status;
    public string Code;
    public string Message;
    public Dictionary<string,object> Data;
    /// <summary>
    /// These codes mark the token itself as refused. A network or "server" code is not included, so
    /// such failures do not count as a rejection.
    /// </summary>
    public bool TokenRejected { get { return Code=="token_invalid" || Code=="not_cashier" || Code=="not_app_screen" || Code=="token_format"; } }
  }

  static class ClientApi {
    public const string OldServerMessage = "Bu bağlantı desteklenmiyor veya restoran sunucusu güncel değil.";
    /// <summary>
    /// 2 MiB, the most a logo may be in its declared length or in the bytes actually read.
    /// </summary>
    const int MaxLogoBytes = 2097152;

    static HttpClient CreateClient() {
      // Redirects are not followed, so a redirect reply reaches Send as it is, and without a JSON
      // body it becomes a "server" error.
      var http=new HttpClient(new HttpClientHandler { UseCookies=false, AllowAutoRedirect=false });
      http.Timeout=TimeSpan.FromSeconds(15);
      http.DefaultRequestHeaders.UserAgent.ParseAdd("GarsaTo/"+AppInfo.Version+" (Windows)");
      http.DefaultRequestHeaders.Add("X-DorreVel-Client",AppInfo.ClientHeader);
      http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
      return http;
    }
    static readonly HttpClient Http=CreateClient();

    public static async Task<ApiResult> Pair(string server,string act,string ticket,string claim=null) {
      var payload=new Dictionary<string,object> {{"act",act},{"client",AppInfo.Platform},{"agent","GarsaTo/"+AppInfo.Version}};
      if(ticket!=null) payload["k"]=ticket;
      if(claim!=null) payload["claim"]=claim;
      // The JSON body always carries act, client and agent. The ticket and claim are added only
      // when they are not null. ConfigureAwait(true) resumes on the caller's context.
      var result=await Send(new HttpRequestMessage(HttpMethod.Post,server+"api/device-pair.php") { Content=new StringContent(Json.Stringify(payload),Encoding.UTF8,"application/json") }).ConfigureAwait(true);
      // Pairing replies may carry their text in "error". That text is used only when "message" was
      // empty.
      if(result.Data!=null && String.IsNullOrEmpty(result.Message)) result.Message=Json.Str(result.Data,"error");
      return result;
    }

    public static Task<ApiResult> Verify(string server,string token,string password=null) {
      var form=new List<KeyValuePair<string,string>> { new KeyValuePair<string,string>("token",token),new KeyValuePair<string,string>("client",AppInfo.Platform),new KeyValuePair<string,string>("version",AppInfo.Version) };
      if(password!=null) form.Add(new KeyValuePair<string,string>("password",password));
      return Send(new HttpRequestMessage(HttpMethod.Post,server+"api/client.php?action=verify") { Content=new FormUrlEncodedContent(form) });
    }

    /// <summary>
    /// Base fields shared by every print call. Each call builds a new list, so the extra fields
    /// added below do not leak between requests.
    /// </summary>
    static List<KeyValuePair<string,string>> DeviceForm(string token) {
      return new List<KeyValuePair<string,string>> { new KeyValuePair<string,string>("token",token),new KeyValuePair<string,string>("client",AppInfo.Platform),new KeyValuePair<string,string>("version",AppInfo.Version) };
    }
    public static Task<ApiResult> PrintJobs(string server,string token,bool ready,string printer) {
      var form=DeviceForm(token);
      form.Add(new KeyValuePair<string,string>("ready",ready?"1":"0"));
      // A null printer is sent as an empty string, so the field is always present.
      form.Add(new KeyValuePair<string,string>("printer",printer??""));
      return Send(new HttpRequestMessage(HttpMethod.Post,server+"api/client.php?action=print_jobs") { Content=new FormUrlEncodedContent(form) });
    }
    public static Task<ApiResult> PrintTest(string server,string token) { return Send(new HttpRequestMessage(HttpMethod.Post,server+"api/client.php?action=print_test") { Content=new FormUrlEncodedContent(DeviceForm(token)) }); }
    public static Task<ApiResult> PrintDone(string server,string token,long jobId) {
      var form=DeviceForm(token); form.Add(new KeyValuePair<string,string>("job_id",jobId.ToString()));
      return Send(new HttpRequestMessage(HttpMethod.Post,server+"api/client.php?action=print_done") { Content=new FormUrlEncodedContent(form) });
    }
    public static Task<ApiResult> PrintFail(string server,string token,long jobId,string error) {
      var form=DeviceForm(token); form.Add(new KeyValuePair<string,string>("job_id",jobId.ToString())); form.Add(new KeyValuePair<string,string>("error",error));
      return Send(new HttpRequestMessage(HttpMethod.Post,server+"api/client.php?action=print_fail") { Content=new FormUrlEncodedContent(form) });
    }

    /// <summary>
    /// Blocks the calling thread until the download ends, using ConfigureAwait(false) so completion
    /// does not wait on the caller's context. It returns null for non-HTTP URLs, error statuses,
    /// empty bodies and anything over MaxLogoBytes.
    /// </summary>
    public static byte[] Image(string url) {
      Uri uri;
      if(!Uri.TryCreate(url,UriKind.Absolute,out uri) || (uri.Scheme!=Uri.UriSchemeHttp && uri.Scheme!=Uri.UriSchemeHttps)) return null;
      try {
        using(var response=Http.GetAsync(uri).ConfigureAwait(false).GetAwaiter().GetResult()) {
          long? length=response.Content.Headers.ContentLength;
          // The declared Content-Length is checked before reading. A body sent without that header
          // is still capped after it has been read.
          if(!response.IsSuccessStatusCode || (length!=null && length>MaxLogoBytes)) { Log.Write("Fiş logosu alınamadı: HTTP "+(int)response.StatusCode); return null; }
          byte[] bytes=response.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
          return bytes.Length>0 && bytes.Length<=MaxLogoBytes ? bytes : null;
        }
      } catch(Exception error) when(error is HttpRequestException || error is TaskCanceledException || error is WebException || error is IOException) { Log.Write("Fiş logosu alınamadı: "+error.GetType().Name); return null; }
    }

    /// <summary>
    /// Disposes both the request and the response. A body that is not a JSON object gives Code
    /// "server" and keeps the HTTP status. A parsed reply also keeps its status when it is not 2xx,
    /// so callers decide by Ok and Code. A timeout arrives as TaskCanceledException and becomes a
    /// network result.
    /// </summary>
    static async Task<ApiResult> Send(HttpRequestMessage request) {
      try {
        using(request) using(var response=await Http.SendAsync(request).ConfigureAwait(true)) {
          var json=Json.ParseObject(await response.Content.ReadAsStringAsync().ConfigureAwait(true));
          if(json==null) return new ApiResult { Status=(int)response.StatusCode,Code="server",Message="Sunucudan beklenen yanıt alınamadı. Adresin DorreVel sunucusu olduğundan ve sunucuda güncel sürümün kurulu olduğundan emin olun." };
          string code=Json.Str(json,"code");
          // For not_cashier, the server's text is replaced by OldServerMessage.
          return new ApiResult { Ok=Json.Bool(json,"ok"),Status=(int)response.StatusCode,Code=code,Message=code=="not_cashier"?OldServerMessage:Json.Str(json,"message"),Data=json };
        }
      } catch(Exception error) when(error is HttpRequestException || error is TaskCanceledException || error is WebException || error is IOException) { Log.Write("Sunucuya ulaşılamadı: "+error.GetType().Name+" "+(error.InnerException==null?"":error.InnerException.GetType().Name));
        return new ApiResult { Network=true,Code="network",Message="Sunucuya ulaşılamadı. İnternet bağlantısını ve sunucu adresini kontrol edin." };
      }
    }
  }
}
