// Stand-in for the licensing information that the label-printing suite keeps in the registry.
// There is no licence here: it always reports no licensed edition and no valid trial.
namespace Seagull.BtSystem.Support
{
    public enum BtEdition
    {
        None = 0,
        PackAndPrint = 1,
        Automation = 2,
        Enterprise = 3,
        EnterpriseExtended = 4
    }

    public static class BarTenderLicensingRegistryInfo
    {
        public static BtEdition Edition { get { return BtEdition.None; } }

        public static bool IsValidTrial { get { return false; } }

        public static bool IsEPSOrTrial { get { return false; } }

        public static bool IsExpiredTrial { get { return false; } }

        public static void Refresh()
        {
        }

        public static string GetEditionString(BtEdition edition)
        {
            switch (edition)
            {
                case BtEdition.PackAndPrint: return "Pack and Print Edition";
                case BtEdition.Automation: return "Automation Edition";
                case BtEdition.Enterprise: return "Enterprise Edition";
                case BtEdition.EnterpriseExtended: return "Enterprise Extended Edition";
                default: return edition.ToString();
            }
        }
    }
}
