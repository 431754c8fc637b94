using System.Windows.Controls;

namespace BelnoTo.WawiCutWrite
{
    public partial class ShopAnalyseTab : UserControl
    {
        private readonly MainWindow main;

        public ShopAnalyseTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void EnableButtons()
        {
        }
    }
}
