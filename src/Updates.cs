/*
 * Checks for, downloads and applies updates with Velopack on a background task, and lets at most
 * one check run at a time through an interlocked flag. Bootstrap hands startup to Velopack's app
 * hooks. CheckInBackground stays silent unless manual is true, but it always asks the user on the
 * owner's UI thread before applying a downloaded update. Failures are appended to a log file under
 * local application data, and the flag is released in all cases.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Velopack;
using Velopack.Sources;

namespace ZalmeRia
{
    public static class Updates
    {
        public const string RepositoryUrl = "https://updates.example/";
        /// <summary>
        /// 0 means idle and 1 means a check is running.
        /// </summary>
        static int checking;
        internal static bool TryBeginCheck()
        {
            // Only the caller that changes 0 to 1 gets true; concurrent callers return at once.
            return Interlocked.CompareExchange(ref checking, 1, 0) == 0;
        }
        internal static void EndCheck()
        {
            Interlocked.Exchange(ref checking, 0);
        }
        public static void Bootstrap(string[] args)
        {
            VelopackApp.Build().Run();
        }
        public static void CheckInBackground(Window owner, bool manual=false)
        {
            if(!TryBeginCheck())return;
            Task.Run(async()=>{
                try{
                    var manager=new UpdateManager(RepositoryUrl);
                    // Without an installed copy, Velopack cannot update, so the check ends here.
                    if(!manager.IsInstalled){if(manual)owner.Dispatcher.Invoke(()=>MessageBox.Show(owner,"Для автообновления установите программу через Setup.exe."));return;}
                    var update=await manager.CheckForUpdatesAsync();
                    if(update==null){if(manual)owner.Dispatcher.Invoke(()=>MessageBox.Show(owner,"Установлена последняя версия."));return;}
                    await manager.DownloadUpdatesAsync(update);
                    // On Yes, Velopack applies the update after this process exits and then
                    // restarts; the owner is closed so that the exit happens.
                    await owner.Dispatcher.InvokeAsync(()=>{if(MessageBox.Show(owner,"Доступна новая версия PS Club Manager. Установить и перезапустить программу?","Обновление",MessageBoxButton.YesNo,MessageBoxImage.Information)==MessageBoxResult.Yes){manager.WaitExitThenApplyUpdates(update.TargetFullRelease,false,true);owner.Close();}});
                }catch(Exception ex){
                    if(manual)owner.Dispatcher.Invoke(()=>MessageBox.Show(owner,"Не удалось проверить обновления. Проверьте интернет и повторите позже."));
                    // Errors while writing the log are swallowed, so logging can never cause a
                    // second failure.
                    try{var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalmeRiaManager");Directory.CreateDirectory(folder);File.AppendAllText(Path.Combine(folder,"updates.log"),DateTime.UtcNow.ToString("o")+" "+ex+Environment.NewLine);}catch{}
                }finally{EndCheck();}
            });
        }
    }
}
