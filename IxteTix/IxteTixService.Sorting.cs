/*
 * Supplies two IComparer orderings for sorting untyped collections. The first orders
 * ReplayShowEntry objects by channel and then by show id. The second orders object arrays by the
 * int held in their first slot.
 */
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
                // Both arguments are cast without a type check, so a collection holding anything
                // other than ReplayShowEntry throws InvalidCastException during the sort.
                ReplayShowEntry X=(ReplayShowEntry)x;
                ReplayShowEntry Y=(ReplayShowEntry)y;
                // By channel number, then by show id within a channel.
                return X.ReplayChannelID != Y.ReplayChannelID ? X.ReplayChannelID.CompareTo(Y.ReplayChannelID) : X.ShowID.CompareTo(Y.ShowID);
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
            // Element 0 must be a boxed int to unbox. For example, arrays starting with 3 and 7
            // compare negative, so the 3 array sorts first.
            return  ((int)X[0]).CompareTo((int)Y[0]);
        }
    }

}
