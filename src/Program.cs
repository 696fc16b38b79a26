/*
 * Starts the desktop app: update bootstrapping, self-test mode, one instance per mode, cloud
 * sign-in, then the club's SQLite database and the main window. Normal runs keep data under
 * LocalApplicationData in a per-club folder. Screenshot and UI-test runs use a fresh temp folder
 * and skip login, backups and update checks. Cloud is shared static state that ClubService uses
 * for access checks and sync. RestartForBranch is read after the window closes to relaunch the
 * app.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Diagnostics;using System.Drawing;using System.IO;using System.Linq;using System.Net;using System.Net.Http;using System.Net.Http.Headers;using System.Runtime.InteropServices;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Documents;using System.Windows.Media;using System.Windows.Shapes;using System.Web.Script.Serialization;using System.Windows.Data;using System.Windows.Interop;using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ZalmeRia {
    public static class Program {
  public static string DataPath;
  public static CloudAccess Cloud;
  public static bool RestartForBranch;
  /// <summary>
  /// Rebuilding the path from the parsed Guid gives its lower-case hyphenated form, so any accepted
  /// spelling of the same id maps to one folder.
  /// </summary>
  public static string ClubDirectory(string root,string club){
   Guid parsed;if(!Guid.TryParse(club,out parsed))throw new Exception("Некорректный филиал.");
   return System.IO.Path.Combine(root,"clubs",parsed.ToString());
  }
  [STAThread]
  public static int Main(string[] args){
   Updates.Bootstrap(args);
   bool selfTest=args.Contains("--self-test");
   // The self-test exit code becomes the process exit code, and the second argument, when present,
   // names the results file.
   if(selfTest)return Tests.Run(args.Length>1?args[1]:"test-results.txt");
   bool screenshot=args.Contains("--screenshot")||args.Contains("--ui-test");
   // Screenshot runs get a unique mutex name, so they neither block nor are blocked. Owner mode
   // gets its own suffix, so it can run beside a cash desk. runner is false when another process
   // already holds the name.
   using(Mutex single=new Mutex(true,"Local\\ZalmeRiaManager-MVP-1"+(screenshot?"-test-"+Guid.NewGuid().ToString("N"):args.Contains("--owner")?"-owner":""),out bool runner)){
    if(!runner){MessageBox.Show("PS Club Manager уже запущен.");return 0;}
    try{
     // Explicit shutdown keeps the app alive when the login dialog closes before any main window
     // exists.
     var app=new Application();UI.Theme(app);app.ShutdownMode=ShutdownMode.OnExplicitShutdown;
     string data=screenshot?System.IO.Path.Combine(System.IO.Path.GetTempPath(),"ZalmeRia-preview-"+Guid.NewGuid().ToString("N")):System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalmeRiaManager");
     // Owner mode signs in without choosing a branch, so the active branch of a running cash desk
     // stays as it is.
     if(args.Contains("--owner")){Cloud=new CloudAccess(data);if(new AccountLoginWindow(Cloud,false).ShowDialog()==true){app.ShutdownMode=ShutdownMode.OnMainWindowClose;app.Run(new ClubOwnerToolsWindow(Cloud,false));}Cloud.Dispose();return 0;}
     if(!screenshot){
      Cloud=new CloudAccess(data);
      var login=new AccountLoginWindow(Cloud,true);
      if(login.ShowDialog()!=true){Cloud.Dispose();return 0;}
      // From here data is the clubs/<guid> folder of the signed-in club.
      data=ClubDirectory(data,Cloud.State.ClubId);
     }
     Directory.CreateDirectory(data);
     DataPath=System.IO.Path.Combine(data,"club.sqlite");
     using(var db=new Database(DataPath)){
      // Jobs still marked 'sending' were cut off by the previous exit, so they are marked failed
      // for the cashier to check.
      db.Run("UPDATE console_jobs SET status='failed',error='Команда прервана перезапуском. Проверьте консоль перед повтором.' WHERE status='sending'");
      if(!screenshot){
       string backupFolder=System.IO.Path.Combine(data,"backups");Directory.CreateDirectory(backupFolder);
       // Timestamped names sort in time order, so ordering by name and skipping seven keeps the
       // newest seven backups.
       db.Backup(System.IO.Path.Combine(backupFolder,DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".sqlite"));
       foreach(var old in new DirectoryInfo(backupFolder).GetFiles("*.sqlite").OrderByDescending(f=>f.Name).Skip(7))old.Delete();
      }
      app.DispatcherUnhandledException+=(sender,e)=>{
       // Screenshot runs write the error next to the output path and exit with 2. Otherwise the
       // message is shown and the error is marked handled so the app keeps running.
       if(screenshot){File.WriteAllText((args.Length>1?args[1]:"preview.png")+".dispatcher-error.txt",e.Exception.ToString());Environment.Exit(2);}
       MessageBox.Show(e.Exception.Message,"PS Club Manager");e.Handled=true;
      };
      var svc=new ClubService(db);
      if(Cloud!=null){svc.AccessCheck=Cloud.Require;svc.NewOperationCheck=Cloud.RequireNewOperation;
       string boundClub=svc.Setting("cloud_club_id",Cloud.State.ClubId);
       // A database already bound to another club aborts startup. The write that follows binds a
       // new database to the current club.
       if(boundClub!=Cloud.State.ClubId)throw new Exception("Эта SQLite-база принадлежит другому клубу.");
       db.Run("INSERT OR REPLACE INTO settings(key,value) VALUES('cloud_club_id',"+Database.Q(Cloud.State.ClubId)+")");
      }
      if(Cloud!=null&&Cloud.AccountAuthenticated){svc.UseCloudAccount(Cloud);svc.Sync=new CloudSync(db,Cloud);
       // A resumed account may start without internet; it then works within the offline lease that
       // Require checks, and the sync status tells the cashier.
       try{svc.Sync.SyncNow();}catch(HttpRequestException){}catch(TaskCanceledException){}}
      var win=new MainWindow(svc);app.MainWindow=win;
      app.ShutdownMode=ShutdownMode.OnMainWindowClose;
      if(!screenshot)Updates.CheckInBackground(win,false);
      // Screenshot and UI-test runs show the window, lay it out, take the capture or smoke run and
      // return without starting the message loop.
      if(screenshot){win.Show();win.UpdateLayout();if(args.Contains("--ui-test"))win.Smoke(args.Length>1?args[1]:"ui-test");else win.Capture(args.Length>1?args[1]:"preview.png");win.Close();return 0;}
      else app.Run(win);
     }
     if(Cloud!=null)Cloud.Dispose();
     // The mutex is released before the new process starts, so the relaunched instance can take it
     // instead of reporting that the app is already running.
     if(RestartForBranch){single.ReleaseMutex();Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName){UseShellExecute=true});}
     return 0;
    }catch(Exception ex){if(screenshot){File.WriteAllText((args.Length>1?args[1]:"preview.png")+".error.txt",ex.ToString());return 1;}MessageBox.Show("Не удалось запустить приложение.\n"+ex.Message,"PS Club Manager");return 1;}
   }
  }
 }
}
