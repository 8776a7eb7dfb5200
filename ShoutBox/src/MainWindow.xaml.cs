using System.Windows;

namespace ShoutBox
{
    /// <summary>
    /// Lists the ShoutBoxes of the view model it is bound to, with the Speak toggle below them.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
