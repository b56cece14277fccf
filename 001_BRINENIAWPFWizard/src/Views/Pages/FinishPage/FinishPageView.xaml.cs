/*
 * Code-behind for the finish page: it wraps the shared WizardViewModel as its DataContext and
 * shows the user password masked as bullets. Each button click switches between plain text and
 * bullets and swaps the eye icon. Hyperlinks open by starting a process with their URI.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace BRINENIA.WPFWizard.Views.Pages.FinishPage
{
    /// <summary>
    /// Interaction logic for FinishPageView.xaml
    /// </summary>
    public partial class FinishPageView : UserControl
    {
        /// <summary>
        /// True while the box shows plain text; it starts false, matching the bullets set in the
        /// constructor.
        /// </summary>
        private bool _passwordVisible;

        public FinishPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new FinishPageViewModel(wizardViewModel);
            
            InitializeComponent();

            // Must come after InitializeComponent, since UserPasswordTextBox exists only once the
            // XAML is loaded.
            InitializePasswordTextBox();
        }

        /// <summary>
        /// Collapses each doubled semicolon, so a stored "a;;b" shows as "a;b"; a null password
        /// stays null.
        /// </summary>
        private string Password => ((FinishPageViewModel)DataContext).UserPassword?.Replace(";;", ";");

        private void ShowPasswordButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_passwordVisible)
                {
                    UserPasswordTextBox.Text = GetPasswordInDots();
                    _passwordVisible = false;
                    ShowPasswordButton.Content = new Image() { Source = (BitmapImage)FindResource("ClosedEye") };
                }
                else
                {
                    UserPasswordTextBox.Text = Password;
                    _passwordVisible = true;
                    ShowPasswordButton.Content = new Image() { Source = (BitmapImage)FindResource("OpenedEye") };
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                throw;
            }

        }


        private void InitializePasswordTextBox()
        {
            UserPasswordTextBox.Text = GetPasswordInDots();
        }

        private string GetPasswordInDots()
        {
            // Counts the collapsed password, so "a;;b" gives three bullets; null gives an empty
            // string.
            return new string('•', Password?.Length ?? 0);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.ToString());
            e.Handled = true;
        }
    }
}
