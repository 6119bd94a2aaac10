using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.ViewModels;

namespace EvmeRen.Views.Pages
{
    /// <summary>
    /// Login page. The PasswordBox cannot be bound, so its text and the Caps Lock state are copied
    /// into the view model here.
    /// </summary>
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginPageViewModel vm) vm.Password.Value = passwordBox.Password;
        }

        private void PasswordBox_CapsLockCheck(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginPageViewModel vm) vm.IsCapslockTooltipOpen.Value = Keyboard.IsKeyToggled(Key.CapsLock);
        }

        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginPageViewModel vm) vm.IsCapslockTooltipOpen.Value = false;
        }
    }
}
