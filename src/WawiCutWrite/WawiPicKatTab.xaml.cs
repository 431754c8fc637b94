using System.Windows.Controls;

namespace BelnoTo.WawiCutWrite
{
    public partial class WawiPicKatTab : UserControl
    {
        private readonly MainWindow main;

        public WawiPicKatTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void EnableButtons()
        {
        }
    }
}
