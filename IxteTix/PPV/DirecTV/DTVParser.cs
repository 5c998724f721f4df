namespace IxteTix.PPV.DirecTV
{
    /// <summary>
    /// Fetches the DirecTV pay-per-view tables from the DTVPPV... URLs in HKLM\Software\IxteTix\ppv
    /// and stores their programs and airings through DTVDatabase, without the sports package's clean steps.
    /// </summary>
    public class DTVParser
    {
        public DTVParser()
        {
        }

        public static void GetDTVPPV()
        {
            DirecTVSports.DTVSports.GetDTVListings("DTVPPV");
            new DirecTVSports.DTVDatabase().ImportPPVAirings();
        }
    }
}
