/*
 * Turns a comma-separated list of minute thresholds into validated values, decides whether an open
 * prepaid session has reached one threshold before its end, and posts a play request to a cabin
 * receiver over HTTP. Minutes, Due and Send share no state, so callers pass values between them.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalmeRia {
 public static class CabinAudio {
  public static int[] Minutes(string value){
   // int.Parse throws on an empty or non-numeric entry, so an empty string never reaches the
   // length check. Duplicates are removed and values sorted largest first, so "15,5,0,5" gives
   // [15,5,0].
   var items = value.Split(',').Select(x=>int.Parse(x.Trim())).Distinct().OrderByDescending(x=>x).ToArray();
   if (items.Length == 0 || items.Length > 8 || items.Any(x=>x < 0 || x > 120)) throw new Exception("Укажите до 8 значений через запятую: 0–120 минут.");
   return items;
  }
  public static bool Due(Row session, int minutes, long now) {
   if (session.S("session_type") != "prepaid" || session.S("status") != "open" || session.N("paused") != 0 || session.N("ended_at") != 0) return false;
   // Times are in seconds, so with ends 2000 and 15 minutes, due is 2000 − 900 = 1100.
   var due = session.N("ends") - minutes * 60L;
   // The window is due to due+19 inclusive. With due 1100, now 1100 to 1119 returns true and 1120
   // returns false, so a warning missed by 20 seconds or more is never played late.
   return now >= due && now < due + 20;
  }
  public static async Task Send(string host, string key, string sound, int volume, int minutes, string id) {
   host = ConsoleNetwork.Address(host);
   if (key.Length < 32) throw new Exception("Введите ключ приёмника (минимум 32 символа).");
   // A new client is built per call with no proxy, no redirects, a 45-second timeout and the key
   // as a default header.
   using var handler=new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false};using var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(45)};client.DefaultRequestHeaders.Add("X-Cabin-Key",key);
   var body=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{id,sound,volume,minutes});
   // Sends plain HTTP to port 8766 on the address that ConsoleNetwork.Address produced from host.
   using var response=await client.PostAsync("http://"+host+":8766/play",new StringContent(body,Encoding.UTF8,"application/json"));
   if (!response.IsSuccessStatusCode) throw new Exception("Приёмник не воспроизвёл звук. Проверьте ключ, WAV-файл и русский женский голос на приёмнике.");
  }
 }
}
