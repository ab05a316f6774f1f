using System.Windows;
using System.Windows.Controls;

namespace HipEye2
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Loads the layout and controls declared in AboutWindow.xaml.
        /// </summary>
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}
