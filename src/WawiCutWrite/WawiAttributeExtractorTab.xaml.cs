using System.Windows.Controls;

namespace BelnoTo.WawiCutWrite
{
    public partial class WawiAttributeExtractorTab : UserControl
    {
        private readonly MainWindow main;

        public WawiAttributeExtractorTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void EnableButtons()
        {
        }
    }
}
