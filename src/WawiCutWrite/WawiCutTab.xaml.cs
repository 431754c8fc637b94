using System.Windows.Controls;

namespace BelnoTo.WawiCutWrite
{
    public partial class WawiCutTab : UserControl
    {
        private readonly MainWindow main;

        public WawiCutTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void EnableButtons()
        {
        }
    }
}
