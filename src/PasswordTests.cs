/*
 * Defines the password strength rule, a password input with a show/hide eye button, and tests for
 * both and for the cloud password change. PasswordField keeps a PasswordBox and a plain TextBox
 * mirrored, so toggling only swaps which one is visible. PasswordTests drives
 * CloudApi.ChangePassword against an in-memory handler that plays both the sign-in token endpoint
 * and the user update. It checks that a wrong password, an identity mismatch or a rejected update
 * never changes the session tokens. Only the last two cases reach the update at all.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Net;using System.Net.Http;using System.Text;using System.Threading;using System.Threading.Tasks;using System.Web.Script.Serialization;using System.Windows;using System.Windows.Controls;using System.Windows.Media;

namespace ZalmeRia {
 public static class PasswordPolicy {
  public const string Hint="Минимум 8 символов: большая и маленькая буквы и цифра.";
  public static void Validate(string value){
   // Every failure throws the same Hint text. The char tests accept letters from any script, so
   // "Abcdefg1" passes while "Abcdefgh" fails for lack of a digit.
   if(value==null||value.Length<8||!value.Any(char.IsUpper)||!value.Any(char.IsLower)||!value.Any(char.IsDigit))throw new Exception(Hint);
  }
 }

 /// <summary>
 /// Column 0 holds both the PasswordBox and the TextBox stacked in one cell, with only one visible
 /// at a time; column 1 holds the eye button.
 /// </summary>
 public sealed class PasswordField:Grid {
  public readonly PasswordBox Hidden;
  /// <summary>
  /// syncing stops echo: writing into one control raises the other's change event, which would
  /// otherwise write the value straight back.
  /// </summary>
  internal readonly TextBox VisibleText;internal readonly Button Eye;bool syncing;
  public PasswordField(PasswordBox hidden){
   Hidden=hidden;Margin=new Thickness(0,0,0,14);ColumnDefinitions.Add(new ColumnDefinition());ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   hidden.Margin=new Thickness(0);Children.Add(hidden);
   VisibleText=new TextBox{Visibility=Visibility.Collapsed,Margin=new Thickness(0)};Children.Add(VisibleText);
   Eye=UI.Button("",Toggle);Eye.Margin=new Thickness(6,0,0,0);Eye.Padding=new Thickness(10,6,10,6);Eye.ToolTip="Показать пароль";
   Eye.Content=new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse("M 1,8 C 5,1 15,1 19,8 C 15,15 5,15 1,8 M 13,8 A 3,3 0 1 1 7,8 A 3,3 0 1 1 13,8"),Stroke=Brushes.White,StrokeThickness=1.5,Width=22,Height=18,Stretch=System.Windows.Media.Stretch.Uniform};
   System.Windows.Automation.AutomationProperties.SetName(Eye,"Показать пароль");
   SetColumn(Eye,1);Children.Add(Eye);
   // Each handler sets syncing before copying its value across, so the change event this causes in
   // the other control returns at once.
   hidden.PasswordChanged+=delegate{if(syncing)return;syncing=true;VisibleText.Text=hidden.Password;syncing=false;};
   VisibleText.TextChanged+=delegate{if(syncing)return;syncing=true;hidden.Password=VisibleText.Text;syncing=false;};
  }
  /// <summary>
  /// Which state to enter is read from the TextBox's current visibility. The tooltip and automation
  /// name are kept equal so screen readers announce the current action. The caret goes to the end
  /// so typing continues after the existing text.
  /// </summary>
  internal void Toggle(){
   bool show=VisibleText.Visibility!=Visibility.Visible;
   VisibleText.Visibility=show?Visibility.Visible:Visibility.Collapsed;Hidden.Visibility=show?Visibility.Collapsed:Visibility.Visible;
   Eye.ToolTip=show?"Скрыть пароль":"Показать пароль";System.Windows.Automation.AutomationProperties.SetName(Eye,(string)Eye.ToolTip);
   if(show){VisibleText.Focus();VisibleText.CaretIndex=VisibleText.Text.Length;}else Hidden.Focus();
  }
 }
    public static class PasswordTests {
  static void Check(bool value,string title,List<string> log){if(!value)throw new Exception("FAIL PASSWORD: "+title);log.Add("PASS PASSWORD: "+title);}
  /// <summary>
  /// Passes only when the action throws, and any exception type counts.
  /// </summary>
  static void Reject(Action action){try{action();}catch{return;}throw new Exception("Expected rejection");}
  public static void Run(List<string> log){
   // The five inputs are too short, lack an upper-case letter, lack a lower-case letter, lack a
   // digit, or hold only digits.
   foreach(string weak in new[]{"Aa12345","abcdefgh1","ABCDEFG1","Abcdefgh","12345678"})Reject(()=>PasswordPolicy.Validate(weak));
   PasswordPolicy.Validate("Abcdefg1");Check(true,"Length, upper, lower and digit enforced",log);
   var server=new Server();
   using(var api=new CloudApi(server)){
    api.AccessToken="original";api.RefreshToken="original-refresh";
    // The fake token endpoint answers 400 to any password other than "old-password", so the change
    // must fail before any PUT and keep the access token.
    Reject(()=>api.ChangePassword("test@example.invalid","test-user","wrong","Abcdefg1").GetAwaiter().GetResult());
    Check(server.Writes==0&&api.AccessToken=="original","Wrong current password never updates account or destroys session",log);
    // The token reply now reports user "different" while "test-user" is asked for, so the change
    // must stop before writing.
    server.User="different";Reject(()=>api.ChangePassword("test@example.invalid","test-user","old-password","Abcdefg1").GetAwaiter().GetResult());
    Check(server.Writes==0,"Identity mismatch blocks update",log);server.User="test-user";server.RejectUpdate=true;
    // The update answers 422, and the refresh token from before the attempt must survive.
    Reject(()=>api.ChangePassword("test@example.invalid","test-user","old-password","Abcdefg1").GetAwaiter().GetResult());
    Check(api.RefreshToken=="original-refresh","Rejected update preserves session",log);server.RejectUpdate=false;
    api.ChangePassword("test@example.invalid","test-user","old-password","Abcdefg1").GetAwaiter().GetResult();
    // The PUT must carry the "verified" bearer issued by re-sign-in rather than "original", and
    // the session must adopt the "fresh" refresh token.
    Check(server.Bearer=="verified"&&server.Password=="Abcdefg1"&&api.RefreshToken=="fresh","Cloud password uses verified identity and preserves fresh session",log);
   }
  }
  /// <summary>
  /// Needs the WPF runtime, so MainWindow.Smoke runs it rather than Tests.Run.
  /// </summary>
  internal static void Field(List<string> log){
   // The Password set below reaches the TextBox only through the PasswordChanged mirroring.
   var field=new PasswordField(new PasswordBox());field.Hidden.Password="Abcdefg1";field.Toggle();
   Check(field.VisibleText.Text=="Abcdefg1"&&field.Hidden.Visibility==Visibility.Collapsed,"Eye reveals current input",log);
   field.VisibleText.Text="Newvalue2";field.Toggle();
   Check(field.Hidden.Password=="Newvalue2"&&field.VisibleText.Visibility==Visibility.Collapsed,"Edits while visible are submitted correctly",log);
   // Clear raises PasswordChanged, which empties the TextBox as well.
   field.Hidden.Clear();Check(field.VisibleText.Text=="","Clear removes both copies",log);
  }
  /// <summary>
  /// Any path ending in /token is treated as sign-in. Every other request must be a PUT and counts
  /// as one write.
  /// </summary>
  sealed class Server:HttpMessageHandler {
   public int Writes;public string Bearer,Password,User="test-user";
   public bool RejectUpdate;
   protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,System.Threading.CancellationToken token){
    var js=new JavaScriptSerializer();
    var body=js.Deserialize<Dictionary<string,object>>(await request.Content.ReadAsStringAsync());
    int code=200;object reply;
    if(request.RequestUri.AbsolutePath.EndsWith("/token")){
     // Only "old-password" signs in; the success reply reports the current User as the account id.
     if(Convert.ToString(body["password"])!="old-password"){code=400;reply=new{error="invalid_credentials"};}
     else reply=new{user=new{id=User},access_token="verified",refresh_token="fresh",expires_in=3600};
    }else{
     if(request.Method!=HttpMethod.Put)throw new Exception("Expected PUT");
     Writes++;Bearer=request.Headers.Authorization.Parameter;Password=Convert.ToString(body["password"]);
     // With RejectUpdate set the handler still counts the write and records the bearer and
     // password, then answers 422.
     code=RejectUpdate?422:200;reply=RejectUpdate?(object)new{error="weak_password"}:new{id=User};
    }
    return new HttpResponseMessage((HttpStatusCode)code){Content=new StringContent(js.Serialize(reply))};
   }
  }
 }
}
