/*
 * Builds the HTML for the show search page as one string: a banner showing the current date and
 * hour, then a form whose chosen field, match option and search text are sent by GET to
 * /manage/ShowSearch.
 */
namespace IxteTix
{
    using System;
    using System.Text;
    using System.Xml.Serialization;

    public partial class GuideServerPlugin
    {
        /// <summary>
        /// Returns only a markup fragment, built up in a StringBuilder; it has no parameters and
        /// reads no other state apart from the clock.
        /// </summary>
        private string DoServeShowSearch()
        {
            // Minutes are dropped so the banner shows the hour only; at 14:37 it reads 14:00.
            int i_year = DateTime.Now.Year;
            int i_month = DateTime.Now.Month;
            int i_day = DateTime.Now.Day;
            int i_hour = DateTime.Now.Hour;
            StringBuilder strbldr = new StringBuilder();

            // show HTML header
            strbldr.Append("<title>IxteTix - Show Search</title></DIV>");
            strbldr.Append("<TABLE BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\">"
                + "<TR>"
                + "<TD BGCOLOR=\"#29414A\">"
                + "<IMG SRC=\"/img/guideimage/?color=banner1&type=IxteTix\">"
                + "<FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"3\" WIDTH=\"99%\">Show Search</FONT>"
                + "</TD>"
                + "<TD BGCOLOR=\"#29414A\" align=\"right\">"
                + "<FONT COLOR=\"white\" FACE=\"Verdana\" SIZE=\"2\"> Date: "
                + string.Format("{0:yyyy-MM-dd HH:mm}", new DateTime(i_year, i_month, i_day, i_hour, 0, 0, 0))
                + "</FONT>"
                + "</TD>"
                + "</TR>"
                + "</TABLE>"
            );
            strbldr.Append("<TABLE CELLSPACING=2 CELLPADDING=2>");
            strbldr.Append("<BR>");
            // Submitting opens a new window and sends field, option, showtitle and SEARCH as query
            // parameters. For example, choosing Cast, Contains and typing Smith yields
            // ?field=cast&option=contains&showtitle=Smith&SEARCH=Search.
            strbldr.Append("<TR VALIGN=\"MIDDLE\"><TD>"
                + "<FORM name=\"SearchForm\" METHOD=\"GET\" ACTION=\"/manage/ShowSearch\" target=\"_blank\">"
                + "<TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\"><b>Search:</b></FONT></TD>"
                + "<TD ALIGN=\"RIGHT\"><SELECT NAME=\"field\">"
                + "<OPTION VALUE=\"title\">Title"
                + "<OPTION VALUE=\"description\">Description"
                + "<OPTION VALUE=\"both\">Both"
                + "<OPTION VALUE=\"cast\">Cast"
                + "<OPTION VALUE=\"channel\">Channel"
                + "</SELECT></TD>"
                + "<TD ALIGN=\"RIGHT\"><SELECT NAME=\"option\">"
                + "<OPTION VALUE=\"startswith\">Starts With"
                + "<OPTION VALUE=\"endswith\">Ends With"
                + "<OPTION VALUE=\"is\">Is"
                + "<OPTION VALUE=\"contains\">Contains"
                + "</SELECT></TD>"
                + "<TD ALIGN=\"LEFT\"><INPUT TYPE=\"TEXT\" NAME=\"showtitle\" STYLE=\"width: 294px\"> </TD>"
                + "<TD ALIGN=\"MIDDLE\"><INPUT TYPE=\"SUBMIT\" NAME=\"SEARCH\" VALUE=\"Search\" STYLE=\"width: 45px\" class=\"form\"></TD>"
                + "</TR>"
            );
            // Closes the table opened before the form row.
            strbldr.Append("</TABLE>");
            return strbldr.ToString();
        }
    }
}
