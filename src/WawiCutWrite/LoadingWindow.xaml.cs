using System.Windows;

namespace BelnoTo.WawiCutWrite
{

    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            // Loads the markup from LoadingWindow.xaml; without it the window stays blank.
            InitializeComponent();
        }
    }
}
