using System.Windows.Controls;
using BelnoTo.Licensing;

namespace BelnoTo.WawiCutWrite
{
    public partial class LicenseTab : UserControl
    {
        private readonly MainWindow main;

        public bool LizenzGueltig { get; private set; }

        public int BilderAbo { get; private set; }
        public int BilderVerbrauchtAbo { get; private set; }
        public int BilderVerfuegbar => BilderAbo - BilderVerbrauchtAbo;
        public int WoerterAbo { get; private set; }
        public int WoerterVerbrauchtAbo { get; private set; }
        public int WoerterVerfuegbar => WoerterAbo - WoerterVerbrauchtAbo;

        public int BilderTrial => TrialManager.DailyImageQuota;
        public int BilderVerbrauchtTrial => TrialManager.ImageCount;
        public int BilderVerfuegbarTrial => BilderTrial - BilderVerbrauchtTrial;
        public int WoerterTrial => TrialManager.DailyWordQuota;
        public int WoerterVerbrauchtTrial => LicenseManager.GetTrialWordCount();
        public int WoerterVerfuegbarTrial => WoerterTrial - WoerterVerbrauchtTrial;

        public LicenseTab(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
        }

        public void ReportUsedWords(int words)
        {
            LicenseManager.ReportUsedWords(words, "");
            main?.UpdateFooterStatus();
        }
    }
}
