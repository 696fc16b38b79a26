/*
 * A login dialog that signs a user into a cloud account through CloudAccess and closes with
 * DialogResult true on success. The constructor builds the form, fills the email from saved state
 * and shows the resume button only in account mode with a stored refresh token. Both buttons call
 * Run, and the busy flag blocks a second run and blocks closing the window during a request. When
 * branch choice is allowed, Run lists branches, picks one directly or through
 * BranchSelectionWindow and opens it; otherwise it resumes or signs in.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalmeRia
{
    public sealed class AccountLoginWindow : Window
    {
        private readonly CloudAccess access;
        private readonly TextBox email;
        private readonly PasswordBox password;
        private readonly TextBlock status;
        private readonly Button login, resume;
        /// <summary>
        /// True while Run is in progress. The Closing handler uses it to refuse closing, and Run
        /// uses it to ignore repeated clicks.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Selects the branch-listing path in Run instead of a plain sign-in or resume.
        /// </summary>
        private readonly bool chooseBranch;
        public AccountLoginWindow(CloudAccess cloud, bool allowBranchChoice = false)
        {
            chooseBranch = allowBranchChoice;
            access = cloud;
            Style = (Style)Application.Current.FindResource(typeof(Window));
            Title = "PS Club Manager · Вход";
            Width = 560;
            Height = 590;
            MinWidth = 450; MinHeight = 490;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var stack = new StackPanel { Margin = new Thickness(36) };
            Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            stack.Children.Add(UI.Text("PS / CLUB MANAGER", 15, "#A796FF"));
            stack.Children.Add(UI.Text("Войти в свой клуб", 29, "#FFFFFF"));
            stack.Children.Add(UI.Text("Используйте тот же email и пароль, что на сайте PS Club Manager.", 15, "#A9B9D0"));
            stack.Children.Add(UI.Text("Email", 14, "#A9B9D0"));
            email = new TextBox { Text = access.State.Email ?? "" };
            stack.Children.Add(email);
            stack.Children.Add(UI.Text("Пароль", 14, "#A9B9D0"));
            password = new PasswordBox();
            stack.Children.Add(new PasswordField(password));
            login = UI.Button("Войти", () => _ = Run(false), true);
            login.IsDefault = true;
            stack.Children.Add(login);
            resume = UI.Button("Продолжить как " + (access.State.UserName ?? "сохранённый пользователь"), () => _ = Run(true));
            resume.Visibility = access.AccountMode && !string.IsNullOrEmpty(access.State.RefreshToken) ? Visibility.Visible : Visibility.Collapsed;
            stack.Children.Add(resume);
            stack.Children.Add(UI.Button("Забыли пароль?", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://account-portal.example/forgot/") { UseShellExecute = true })));
            status = UI.Text("При первом входе нужен интернет. Пароль в программе не сохраняется.", 14, "#A9B9D0");
            stack.Children.Add(status);
            // Closing is refused mid-request, so a pending sign-in cannot finish after the dialog
            // is gone.
            Closing += (sender, e) => { if (busy) e.Cancel = true; };
        }
        private async Task Run(bool saved)
        {
            if (busy) return;
            busy = true;
            // Both buttons stay disabled until the finally block re-enables them.
            login.IsEnabled = resume.IsEnabled = false;
            status.Text = "Входим в клуб…";
            try
            {
                if (chooseBranch)
                {
                    object[] branches = null; var noInternet = false;
                    // A network failure with saved credentials falls back to an offline resume. On
                    // a fresh login it is rethrown to the outer catch, which shows the connection
                    // message.
                    try { branches = await access.BranchesForLogin(email.Text, password.Password, saved); }
                    catch (HttpRequestException) { if (!saved) throw; noInternet = true; }
                    catch (TaskCanceledException) { if (!saved) throw; noInternet = true; }
                    if (noInternet)
                    {
                        await access.ResumeAccount();
                        // busy is cleared before DialogResult is set because setting it closes the
                        // window, and the Closing handler would cancel that close while busy is
                        // true.
                        password.Clear(); access.Require(); busy = false; DialogResult = true;
                        return;
                    }
                    password.Clear();
                    if (branches.Length == 0) throw new Exception("У аккаунта нет действующего доступа к клубам.");
                    string club;
                    // With exactly one branch no dialog is shown. For example, a branch entry with
                    // "id" 7 gives club "7".
                    if (branches.Length == 1) club = Convert.ToString(((Dictionary<string, object>)branches[0])["id"]);
                    else
                    {
                        var select = new BranchSelectionWindow(this, branches, access.State.ClubId);
                        // Cancelling returns without setting DialogResult, so the window stays
                        // open and the finally block re-enables the buttons.
                        if (select.ShowDialog() != true)
                        {
                            status.Text = "Выбор филиала отменён.";
                            return;
                        }
                        club = select.SelectedClub;
                    }
                    // On the saved path the stored email is used, and the typed text only when
                    // none is stored.
                    await access.OpenBranchBeforeDatabase(club, saved ? access.State.Email ?? email.Text : email.Text);
                }
                else if (saved) await access.ResumeAccount();
                else await access.SignIn(email.Text, password.Password);
                password.Clear(); access.Require(); busy = false; DialogResult = true;
            }
            catch (Exception ex)
            {
                // Failed login must never retain credentials in memory.
                password.Clear();
                // Network exceptions get a fixed connection message. Other exceptions, such as the
                // empty-branch-list one, show their own message.
                status.Text = ex is HttpRequestException || ex is TaskCanceledException ? "Нет связи с сервером. Проверьте интернет и повторите вход." : ex.Message;
            }
            finally { busy = false; login.IsEnabled = resume.IsEnabled = true; }
        }
    }
}
