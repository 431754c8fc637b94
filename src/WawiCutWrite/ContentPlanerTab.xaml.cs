using System.Windows.Controls;

namespace BelnoTo.WawiCutWrite
{
    public partial class ContentPlanerTab : UserControl
    {
        private readonly MainWindow main;

        public ContentPlanerTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void TryLoadCategories()
        {
        }
    }
}
