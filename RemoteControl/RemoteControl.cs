/*
 * Serves a browser remote control for replay units over HTTP. GetHTTPRequests must run first: it
 * resets the shared remoteConfig button grid, fills it from the CSV file, and returns the two
 * paths that HandleMessage answers. ShowRemote renders an HTML page with a radio list of replays
 * and a grid of submit buttons drawn from remoteConfig, or the stored remoteHtml when the CSV file
 * is absent. Submitting that form calls SendCode, which checks the chosen replay against
 * IxteTixService.replays and sends it each underscore-separated code in the pressed button's name.
 */
using System;
using System.Collections;
using System.IO;
using IxteTix.Replay;

namespace IxteTix
{
	//********************************************
	//** remote control for the RNSservice
	//********************************************
	public class RemoteControl
	{
		static int CAP_HANDLES_GET = 2;
		static int VERSION_HANDLES_BOTH = 12;
		static string remotefile = IxteTixService.aPath + "\\IxtetixRemote.csv";
		static string remoteHtml = IxteTixService.remoteHtml;
		/// <summary>
		/// Indexed [row, column, field]; fields 0 to 8 hold the CSV columns of the button placed
		/// there, and field 0 equal to "blank" marks an empty cell.
		/// </summary>
		private string[ , , ] remoteConfig = new string[26,11,11];

		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_BOTH;
		}

		public string[] GetHTTPRequests()
		{
			string sline = "";
			int b;
			int c;
			int d;
			
			//** init the buttons
			for (b=0;b<26;b++)
			{
				for (c=0;c<11;c++)
				{
					for (d=0;d<11;d++)
					{
						remoteConfig[b,c,d] = "blank";
					}
				}
			}

			//** if the config file is there read it in to config array
			if (File.Exists(remotefile))
			{
				try
				{
					StreamReader sr = new StreamReader(remotefile);
					while ((sline=sr.ReadLine()) != null) 
					{
						if (!sline.StartsWith("#") && sline.Length > 0)
						{
							// Columns 9 and 10 give the button's row and column. A line with fewer
							// than 11 columns, a non-numeric position, a row above 25 or a column
							// above 10 throws, and the catch below logs and rethrows it.
							string[] cNUM = sline.Split(new Char[] {','});
							//** set the id of this button to config array
							int rownum = Convert.ToInt16(cNUM[9]);
							int colnum = Convert.ToInt16(cNUM[10]);
							// Only fields 0 to 8 are copied, so the position columns are not
							// stored in the cell.
							for (int i=0;i<9;i++)
							{
								remoteConfig[rownum,colnum,i] = cNUM[i];
							}
						}
					}
				}
				catch(Exception e)
				{
					IxteTixService.DebugLogger.Log(e.Message);
					throw e;
				}
			}

			return new String[]{"/remote/ShowRemote",
								 "/remote/SendCode"	
								};
		}

		//stub
		public void SetRNSIP(string rnsip){}

		//stub
		public void SetRNSPort(int rnsport){}

		//stub
		public void SetDelimeter(string delimeter){}

		//stub
		public void SetDBDSN(string dsn){}

		public byte[] HandleMessage(string message,byte[] data)
		{
			string[] messageSplit  = message.Split(new Char [] {'\n'});
			string[] msplit  = messageSplit[0].Split(new Char [] {' '});
			// msplit[1] is the target of a request line such as "GET /remote/SendCode?...
			// HTTP/1.1"; reqsplit[0] is its path and reqsplit[1] its query.
			string[] reqsplit  = msplit[1].Split(new Char [] {'?'});
			// SendCode and unmatched paths return this empty 204 answer.
			string mreply = "HTTP/1.1 204 OK\r\n\r\n";
			
			try
			{
				//** display the remote control
				switch (reqsplit[0])
				{
					case "/remote/ShowRemote":
						mreply ="HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n<HTML>\n";
						mreply+="<title>IxteTix - Remote Control</title>";
						mreply+="<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {\nday = new Date();\nid = day.getTime();\neval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=1,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=0,width=760,height=535');\");}\n</script>\n";
						mreply+="<SCRIPT LANGUAGE=\"JavaScript\">\n ";
						if(IxteTixService.doSecurity)
							mreply+="if (document.cookie){} else {window.location.href = \"/manage/Login\";}\n";
						// Maps key presses to hidden button names. Letters keep codes 65 to 90,
						// digit 5 (53) becomes 185, backspace and delete become 134, and space
						// becomes 932. The button named "K" plus that code is then clicked, which
						// submits the form.
						mreply+="document.onkeydown = checkKeycode \nfunction checkKeycode(e) {\n var keycode; \nif (window.event) keycode = window.event.keyCode; \nelse if (e) keycode = e.which; \nif (keycode > 47 && keycode < 58) keycode = keycode + 132;\nif (keycode == 8 || keycode == 46) keycode = 134;\nif (keycode == 32) keycode = 932;\nif ((keycode > 64 && keycode < 91) || (keycode > 179 && keycode < 190) || (keycode==932) || (keycode==134)) {\nkeycode = \"K\" + keycode; window[\"document\"][\"forms\"][\"sender\"][\"elements\"][keycode].click(); \n}\n}\n</script>\n";
						mreply+="<BODY>\n";
						mreply+="<TABLE BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD BGCOLOR=\"#29414A\"><IMG SRC=\"/img/guideimage/?color=banner1&type=IxteTix\"><FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"3\" WIDTH=\"99%\">Remote Control</FONT></TD></TR><TR><TD><br></TD></TR></TABLE>\n";
						mreply+="<form NAME=\"sender\" METHOD=\"GET\" ACTION=\"/remote/SendCode\">\r\n";
						mreply+="<TABLE BORDER=2 CELLPADDING=1 CELLSPACING=1 FRAME=\"BORDER\" RULES=\"NONE\" ALIGN=\"LEFT\"><TR ALIGN=\"LEFT\"><TD><FONT FACE=\"Verdana\" COLOR=\"red\" SIZE=\"1\">Replays</FONT></TD></TR>\n";
						int itemcount = 0;
						for(int i=0;i<IxteTixService.replays.Count;i++)
						{
							ReplayType rt = (ReplayType)IxteTixService.replays.GetByIndex(i);
							// Replays with either of these two rtvtype values are left out of the
							// list.
							if (rt.rtvtype != 4999 && rt.rtvtype != 4998)
							{
								string check = "CHECKED";
								itemcount++;
								// Only the first listed replay is pre-selected.
								if (itemcount > 1) {check = "";}
								string sName = rt.name;
								// Replays that support screenshots get a link that opens the
								// unit's screenshot in a popup.
								if (rt.screenShot) sName = "<A HREF=\"javascript:popUp('http://" + rt.ip + "/screenshot.bmp?sync=1')\">" + rt.name + "</A>";
								mreply+="	<TR ALIGN=\"LEFT\"><TD><INPUT TYPE=RADIO NAME=\"replay\" VALUE=\"" + rt.ip + "\"" + check + "><FONT FACE=\"Verdana\" COLOR=\"black\" SIZE=\"1\">" + sName + "</FONT><BR>\r\n";
							}
						}
						mreply+="</TD></TR></TABLE>\r\n";
						mreply+="	<TABLE BORDER=2 CELLPADDING=1 CELLSPACING=1 FRAME=\"BORDER\" RULES=\"NONE\">\r\n";

						if (File.Exists(remotefile))
						{
							// Rows 1 to 25 and columns 1 to 10 are drawn, so a button stored at
							// row or column 0 is never shown.
							for (int loopx = 1; loopx < 26; loopx++)
							{
								mreply+="		<TR ALIGN=\"CENTER\">\r\n";
								for (int loopy = 1; loopy < 11; loopy++)
								{
									mreply+="			<TD WIDTH=\"10%\" BORDER=\"0\">\r\n";
									if (remoteConfig[loopx,loopy,0] != "blank")
									{
										string kevent = "";
										// An empty field 8 means the button gets no accesskey.
										if (remoteConfig[loopx,loopy,8] != "")
										{
											kevent = " accesskey=\"" + remoteConfig[loopx,loopy,8] + "\" ";
										}
										// Field 0 is the submit name that becomes the code list,
										// and field 1 is the label. Fields 2 to 4 are the normal,
										// hover and pressed backgrounds, and fields 5 to 7 are the
										// matching text colours.
										mreply+="				<input type=\"submit\" name=\"" + remoteConfig[loopx,loopy,0] + "\"" + kevent + " style=\" background : " + remoteConfig[loopx,loopy,2] + "; color: " + remoteConfig[loopx,loopy,5] + ";font-family:Verdanna; font-weight:bold; font-size:14px; width:100% \" value=\"" + remoteConfig[loopx,loopy,1] + "\" onMouseOver=\"this.style.background='" + remoteConfig[loopx,loopy,3] + "'; this.style.color='" + remoteConfig[loopx,loopy,6] +"'\" onMouseOut=\"this.style.color='" + remoteConfig[loopx,loopy,5] + "'; this.style.background='" + remoteConfig[loopx,loopy,2] + "'\" onMouseDown=\"this.style.color='" + remoteConfig[loopx,loopy,7] + "'; this.style.background='" + remoteConfig[loopx,loopy,4] + "'\" onMouseUp=\"this.style.color='" + remoteConfig[loopx,loopy,6] + "'; this.style.background='" + remoteConfig[loopx,loopy,3] +"'\">\r\n";
									}
									mreply+="			</TD>\r\n";
								}
								mreply+="		</TR>\r\n";
							}
						}
						else
						{
							mreply += remoteHtml;
						}

						mreply+="\n<TR><TD COLSPAN=\"10\">";
						// These hidden buttons carry the names that checkKeycode clicks; without
						// them a key press finds no element.
						for (int loop = 65;loop<91;loop++) 
						{ mreply += "\n<input type=\"submit\" name=\"K" + Convert.ToString(loop) + "\" style=\"display: none\">";}
						for (int loop = 180;loop<190;loop++) 
						{ mreply += "\n<input type=\"submit\" name=\"K" + Convert.ToString(loop) + "\" style=\"display: none\">";}
						mreply += "\n<input type=\"submit\" name=\"K932\" style=\"display: none\">";
						mreply += "\n<input type=\"submit\" name=\"K134\" style=\"display: none\">";
						mreply+="\n</TD></TR></TABLE></form></BODY>\r\n";
						break;
					case "/remote/SendCode":
						// For the query "replay=HOST&K65=", ipline is ["replay","HOST&K65",""],
						// replayip is ["HOST","K65"] and macros is ["K65"]. A button named "A_B"
						// would give ["A","B"].
						string[] ipline  = reqsplit[1].Split(new Char [] {'='});
						string[] replayip  = ipline[1].Split(new Char [] {'&'});
						string[] macros  = replayip[1].Split(new Char [] {'_'});
						// Codes go only to an ip that is in the current replay list.
						if (IsKnownReplay(replayip[0]))
						{
							SendCodes(replayip[0],macros);
						}
						else
						{
							IxteTixService.DebugLogger.Log("remote: unknown replay " + replayip[0]);
						}
						break;
				}
			}
			catch(Exception e)
			{
				// The reply built up to the failure is still returned, so ShowRemote can answer
				// with a partial page.
				IxteTixService.DebugLogger.Log("remote: " + e);
			}
			return System.Text.Encoding.Default.GetBytes(mreply);
		}

		private bool IsKnownReplay(string ip)
		{
			for(int i=0;i<IxteTixService.replays.Count;i++)
			{
				ReplayType rt = (ReplayType)IxteTixService.replays.GetByIndex(i);
				if (rt.ip == ip) return true;
			}
			return false;
		}

		private void SendCodes(string replay,string[] macro)
		{
			for(int mloop=0;mloop<macro.Length;mloop++)
			{
				// A "K" prefix from a keyboard button is stripped, and 932 is turned back into 32.
				// The caller's array is changed in place.
				if(macro[mloop].Substring(0,1) == "K")
				{
					macro[mloop] = macro[mloop].Substring(1,macro[mloop].Length-1);
					if(macro[mloop] == "932") { macro[mloop] = "32";}
				}
				// One request is sent per code, in the order the codes appear in the button name.
				HTTPClient.GetAsString("http://" + replay + "/httputils-sendciomessage?cioc=" + macro[mloop]);
			}
		}
	}
}
