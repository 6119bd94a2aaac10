/*
 * Swaps the window's Content between a login page and a search page, each given a fresh view
 * model. A successful login leads to the search page, and a Login move request from the search
 * page leads back. ShowPage disposes the outgoing view model before storing the new one, and
 * closing the window disposes the current one.
 */
using System;
using System.Windows;
using EvmeRen.ViewModels;
using EvmeRen.Views.Pages;

namespace EvmeRen.Views
{
    /// <summary>
    /// Shows the login page first and the search page after a login; each page's view model is
    /// disposed when its page goes.
    /// </summary>
    public partial class MainWindow : Window
    {
        private IDisposable currentViewModel;

        public MainWindow()
        {
            InitializeComponent();
            ShowLoginPage();
        }

        private void ShowLoginPage()
        {
            var viewModel = new LoginPageViewModel();
            viewModel.LoginSucceeded = ShowSearchPage;
            ShowPage(new LoginPage { DataContext = viewModel }, viewModel);
        }

        private void ShowSearchPage()
        {
            var viewModel = new SearchPageViewModel();
            // Move requests for any other PageId are ignored.
            viewModel.PageMoveRequest = id =>
            {
                if (id == PageId.Login)
                {
                    ShowLoginPage();
                }
            };
            ShowPage(new SearchPage { DataContext = viewModel }, viewModel);
        }

        private void ShowPage(FrameworkElement page, IDisposable viewModel)
        {
            // This is null on the first call, which comes from the constructor.
            currentViewModel?.Dispose();
            currentViewModel = viewModel;
            Content = page;
        }

        protected override void OnClosed(EventArgs e)
        {
            currentViewModel?.Dispose();
            base.OnClosed(e);
        }
    }
}
