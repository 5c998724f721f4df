using System;
using System.ServiceProcess;
using System.Web;
using System.Windows.Forms;
using System.Collections;
using System.Management;
using IxteTix;
using IxteTix.Logger;
using IxteTix.Replay;

namespace IxteTix
{
    public partial class IxteTixService : System.ServiceProcess.ServiceBase
    {
        public partial class myGuideSort : IComparer
        {
            int IComparer.Compare(Object x, Object y)
            {
                ReplayShowEntry X=(ReplayShowEntry)x;
                ReplayShowEntry Y=(ReplayShowEntry)y;
                // Compares the joined digit strings, so channel 10 sorts before channel 9, and
                // channel 1 with show 23 ties with channel 12 with show 3.
                return ((X.ReplayChannelID.ToString()+X.ShowID.ToString()).CompareTo(Y.ReplayChannelID.ToString()+Y.ShowID.ToString()));
            }
        }
    }
    class mySort : IComparer
    {
        public mySort() { }
        int IComparer.Compare(Object x, Object y)
        {
            Object[] X = (Object[])x;
            Object[] Y = (Object[])y;
            // Orders arrays by their first element, which must be a boxed int or the cast throws.
            return  ((int)X[0]).CompareTo((int)Y[0]);
        }
    }

}
