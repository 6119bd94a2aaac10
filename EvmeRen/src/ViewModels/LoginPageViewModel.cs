/*
 * Backs the login page. It holds the mail address and password, keeps the login button enabled
 * only while both contain non-blank text, and calls the account login. It invokes LoginSucceeded
 * only on an Ok result and shows a message for every other outcome or exception. Operation
 * controls stay disabled while a login attempt is in flight.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Utils;

namespace EvmeRen.ViewModels
{
    class LoginPageViewModel : IDisposable
    {
        public NotifyingProperty<string> MailAddress { get; }
        public NotifyingProperty<string> Password { get; }
        public NotifyingProperty<bool> IsOperationEnabled { get; }
        public NotifyingProperty<bool> IsLoginButtonEnabled { get; }
        public NotifyingProperty<bool> IsCapslockTooltipOpen { get; }
        public AsyncDelegateCommand LoginCommand { get; }
        public NotifyingProperty<bool> IsTaskExecuting { get; }
        /// <summary>
        /// Set by the owner to continue after login. If it is left null, a successful login does
        /// nothing further.
        /// </summary>
        public Action LoginSucceeded { get; set; }

        public LoginPageViewModel()
        {
            // Prefilled with the account's stored mail address, or "" when there is none, so the
            // text checks never see null.
            MailAddress = new NotifyingProperty<string>(((App)App.Current).Core.Account.MailAddress ?? "");
            Password = new NotifyingProperty<string>("");
            IsOperationEnabled = new NotifyingProperty<bool>(true);
            IsLoginButtonEnabled = new NotifyingProperty<bool>(false);
            IsCapslockTooltipOpen = new NotifyingProperty<bool>(false);
            IsTaskExecuting = new NotifyingProperty<bool>(false);

            // Any change to either field re-evaluates the button state.
            MailAddress.PropertyChanged += (_, __) => RefreshLoginButtonEnable();
            Password.PropertyChanged += (_, __) => RefreshLoginButtonEnable();

            LoginCommand = new AsyncDelegateCommand(_ => LoginAsync());
            // IsTaskExecuting is the inverse of the command's CanExecute, updated whenever that
            // changes.
            LoginCommand.CanExecuteChanged += (o, e) => IsTaskExecuting.Value = !LoginCommand.CanExecute(null);

            // Run once at construction so a prefilled address with an empty password starts with
            // the button disabled.
            RefreshLoginButtonEnable();
        }

        async Task LoginAsync()
        {
            if (!HasValidData())
            {
                MessageBox.Show("メールアドレスとパスワードを入力してください。");
                return;
            }
            try
            {
                // Controls are disabled for the whole call. The finally re-enables them after
                // every path, including the returns inside the switch.
                IsOperationEnabled.Value = false;
                // login api
                var result = await ((App)App.Current).Core.Account.LoginAsync(MailAddress.Value, Password.Value);
                switch (result)
                {
                    case Account.LoginResult.Unmatch:
                        MessageBox.Show("メールアドレス・パスワードが違います。");
                        return;
                    case Account.LoginResult.Blocked:
                        MessageBox.Show("一定回数ログインに失敗したためしばらくログインできません。" + Environment.NewLine +
                            "パスワードを忘れた場合はウェブサイトからパスワードリセットを行ってください。");
                        return;
                    case Account.LoginResult.Ok:
                        LoginSucceeded?.Invoke();
                        return;
                    default:
                        MessageBox.Show("ログインに失敗しました。");
                        return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("ログインに失敗しました。" + ex.Message);
            }
            finally
            {
                IsOperationEnabled.Value = true;
            }
        }

        bool HasValidData()
        {
            // Whitespace-only input counts as empty.
            return !MailAddress.Value.IsNullOrWhiteSpace() && !Password.Value.IsNullOrWhiteSpace();
        }

        public void RefreshLoginButtonEnable()
        {
            IsLoginButtonEnabled.Value = HasValidData();
        }

        public void Dispose()
        {
        }
    }
}
