using System.Windows.Controls;

namespace BelnoTo.WawiCutWrite
{
    public partial class ProductTextBatchTab : UserControl
    {
        private readonly MainWindow main;

        public ProductTextBatchTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void EnableButtons()
        {
        }
    }
}
