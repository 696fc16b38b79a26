/*
 * Refreshes cloud state when InitCloud runs, realigns a signed-in cloud account whose local role
 * no longer matches the cloud role, then runs sync off the UI thread. It also uploads a database
 * backup for the owner role and shows the resulting status in notice. The cloudBusy flag is shared
 * with CloudRun, so only one of these cloud operations runs at a time, and both clear it in
 * finally.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Threading.Tasks;

namespace ZalmeRia;


public partial class MainWindow : Window
{
    async void InitCloud()
    {
        // Runs before the busy check, so it happens on every call even when the cloud work is
        // skipped.
        AppearanceTimerTick(this, EventArgs.Empty);
        if (Program.Cloud != null && !cloudBusy)
        {
            cloudBusy = true;
            try
            {
                await Program.Cloud.Refresh();
                if (Program.Cloud.AccountMode && S.User != null && S.User.S("login").StartsWith("cloud:"))
                {
                    // Cloud role "master" is compared as local "admin"; any other role must match
                    // exactly.
                    string expectedRole = Program.Cloud.State.Role == "master" ? "admin" : Program.Cloud.State.Role;
                    if (S.User.S("role") != expectedRole)
                    {
                        S.UseCloudAccount(Program.Cloud);
                        page = "Зал";
                        Shell();
                    }
                }
                // Синхронизация работает независимо от входа. Сетевой опрос уходит
                // в фон, чтобы запись в локальную базу не строилась на ещё живом DataReader.
                if (S.Sync != null)
                    await Task.Run(() => S.Sync.SyncNow());
                // The backup goes up only for the owner role and only when the last one is older
                // than 30 minutes; for example, 31 minutes since LastBackup triggers an upload.
                if (S.User != null && S.User.S("role") == "owner" && DateTime.UtcNow - Program.Cloud.State.LastBackup > TimeSpan.FromMinutes(30))
                    await Program.Cloud.Upload(S.Db);
                if (notice != null)
                    notice.Text = S.Sync != null ? S.Sync.Status : Program.Cloud.Status;
            }
            catch (Exception ex)
            {
                // Errors here go to the notice text rather than a dialog, unlike CloudRun.
                if (notice != null) notice.Text = "Облако: " + ex.Message;
            }
            finally { cloudBusy = false; }
        }
    }

    /// <summary>
    /// A call made while cloudBusy is set is dropped silently, and any exception from S.Owner, the
    /// action or Refresh appears in a message box.
    /// </summary>
    async void CloudRun(Func<Task> action)
    {
        if (cloudBusy) return;
        cloudBusy = true;
        try { S.Owner(); await action(); Refresh(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Облако PS Club"); }
        finally { cloudBusy = false; }
    }
}
