using System.Windows;
using HipEye;

namespace HipEye2
{
    /// <summary>
    /// Asks for a camera's user name and password. OK writes them into the Credentials given.
    /// </summary>
    public partial class CredentialsWindow : Window
    {
        public CredentialsWindow(Credentials credentials)
        {
            InitializeComponent();
            DataContext = credentials;
            passwordBox.Password = credentials.Password;
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            Credentials credentials = (Credentials)DataContext;
            credentials.Username = textBoxUserName.Text;
            credentials.Password = passwordBox.Password;
            DialogResult = true;
        }
    }
}
