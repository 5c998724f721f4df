namespace IxteTix.PPV.DirecTV
{
    /// <summary>
    /// Fetches the DirecTV pay-per-view tables from the DTVPPV... URLs in HKLM\Software\IxteTix\ppv
    /// and stores them through DTVDatabase, as DTVSports does for the sports package.
    /// </summary>
    public class DTVParser
    {
        public DTVParser()
        {
        }

        public static void GetDTVPPV()
        {
            DirecTVSports.DTVSports.GetDTVListings("DTVPPV");
        }
    }
}
