/*
 * Handles the schedule-recording page of the guide server. One method turns a query string into
 * recording settings and then acts on its submit value: it renders an HTML form, asks a networked
 * unit over HTTP for record slots or option changes, or appends a request entry to a per-unit
 * file. The rendered form posts its own values back to the same method, with a submit button whose
 * value is the chosen action. Units with rtvtype 5000 or above are contacted directly, and older
 * ones get the file entry queued. The shared IxteTixService.replays collection supplies each
 * unit's address, serial and type.
 */
#region Using Statements
using System;
using System.Net;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

using System.Text;

using IxteTix.Replay;
#endregion


namespace IxteTix
{
	public partial class GuideServerPlugin
	{
		/// <summary>
		/// Parses requestValues as name=value pairs joined by '&amp;' and returns an HTML page. A
		/// submit value of "Schedule" or "Change" sends a request; any other value, or none,
		/// renders the form. A repeated name overwrites the earlier value because pairs are applied
		/// in order. A pair with no '=', or a non-numeric value in a numeric field, throws out of
		/// this method.
		/// </summary>
		private string DoScheduleRecord(string requestValues)
		{
			// Maps each accepted parameter name to a case number for the switch below. Lookup is
			// case-sensitive, so "SUN" is read while "sun" is skipped like any unknown name.
			Hashtable keys = new Hashtable();
			keys.Add("date", 0);
			keys.Add("year", 1);
			keys.Add("month", 2);
			keys.Add("day", 3);
			keys.Add("hour", 4);
			keys.Add("minute", 5);
			keys.Add("duration", 6);
			keys.Add("quality", 7);
			keys.Add("tuning", 8);
			keys.Add("recordtype", 9);
			keys.Add("keep", 10);
			keys.Add("guranteed", 11);
			keys.Add("prepad", 12);
			keys.Add("postpad", 13);
			keys.Add("input", 14);
			keys.Add("SUN", 15);
			keys.Add("MON", 16);
			keys.Add("TUE", 17);
			keys.Add("WED", 18);
			keys.Add("THU", 19);
			keys.Add("FRI", 20);
			keys.Add("SAT", 21);
			keys.Add("submit", 22);
			keys.Add("title", 23);
			keys.Add("tmsid", 24);
			keys.Add("replayid", 25);
			keys.Add("moreInfo", 26);
			keys.Add("subtitle", 27);
			keys.Add("description", 28);
			keys.Add("actors", 29);
			keys.Add("guests", 30);
			keys.Add("producers", 31);
			keys.Add("directors", 32);
			keys.Add("ShowTime", 33);
			keys.Add("startDelay", 34);
			keys.Add("endPre", 35);
			keys.Add("channelID", 36);
			keys.Add("Action", 37);
			keys.Add("daysofweek", 38);
			keys.Add("category", 39);
			
			// Defaults used when a parameter is absent: keep 5 episodes, input 3 (the Tuner option
			// the form marks selected), daysofweek 127 (all seven day bits set) and Action
			// "Schedule".
			int year = 0;
			int month = 0;
			int day = 0;
			int hour = 0;
			int minute = 0;
			int duration = 0;
			int quality = 0;
			string qualitys = "";
			int tuning = 0;
			int tmsid = 0;
			int recordtype = 0;
			int keep = 5;
			int guranteed = 0;
			bool guranteedb = false;
			int prepad=0;
			int postpad=0;
			int input = 3;
			int SUN = 0;
			int MON = 0;
			int TUE = 0;
			int WED = 0;
			int THU = 0;
			int FRI = 0;
			int SAT = 0;
			string sun = "";
			string mon = "";
			string tue = "";
			string wed = "";
			string thu = "";
			string fri = "";
			string sat = "";
			int daysofweek = 127;
			string title = "";
			string ptitle = "";
			string submit = "";
			string replayid = "";
			string moreInfo = "";
			string actors = "";
			string guests = "";
			string producers = "";
			string directors = "";
			string subtitle = "";
			string description = "";
			int ShowTime=0;
			int startDelay=0;
			int endPre=0;
			int channelID=0;
			string Action = "Schedule";
			int category = 0;

			// Counts the A/V inputs offered by the units: a unit whose input2 or input3 string is
			// longer than one character raises the count. The form shows its source selector only
			// when the count ends above 1.
			int inputs = 1;
			for (int unitIndex = 0; unitIndex < IxteTixService.replays.Count; unitIndex++)
			{
				ReplayType unit = (ReplayType)IxteTixService.replays.GetByIndex(unitIndex);
				if (unit.input2 != null && unit.input2.Length > 1)
				{
					inputs = 2;
				}
				if (unit.input3 != null && unit.input3.Length > 1)
				{
					inputs = 3;
				}
			}

			StringBuilder html = new StringBuilder();
			
			if (requestValues != null)
			{
				string [] values = requestValues.Split('&');
		
				foreach (string assign in values)
				{
					string [] sS = assign.Split('=');
					// The Hashtable indexer yields null for a name it lacks, which the continue
					// below relies on.
					object key = keys[sS[0]];
					if (key == null)
					{
						continue;
					}
					switch ((int)key)
					{
						// date year month day hour minute duration
						case 0:
							// "date" carries year-month-day in one value, e.g. "2005-3-7" gives
							// year 2005, month 3, day 7. Separate year, month or day pairs later
							// in the string overwrite these.
							string [] dS = sS[1].Split('-');
							year = int.Parse(dS[0]);
							month = int.Parse(dS[1]);
							day = int.Parse(dS[2]);
							break;
						case 1:
							year = int.Parse(sS[1]);
							break;
						case 2:
							month = int.Parse(sS[1]);
							break;
						case 3:
							day = int.Parse(sS[1]);
							break;
						case 4:
							hour = int.Parse(sS[1]);
							break;
						case 5:
							minute = int.Parse(sS[1]);
							break;
						case 6:
							duration = int.Parse(sS[1]);
							break;
						// quality 
						case 7:
							quality = int.Parse(sS[1]);
							// Maps the numeric quality to the text used by the queued file entry:
							// 0 is HIGH, 1 is MEDIUM and anything else is STANDARD. Without a
							// quality pair, qualitys stays empty.
							switch (quality)
							{
								case 0:
									qualitys = "HIGH";
									break;
								case 1:
									qualitys = "MEDIUM";
									break;
								default:
									qualitys = "STANDARD";
									break;
							}
							break;
						// tuning
						case 8:
							tuning = int.Parse(sS[1]);
							break;
						// recordtype
						case 9:
							recordtype = int.Parse(sS[1]);
							break;
						// keep
						case 10:
							keep = int.Parse(sS[1]);
							break;
						// guranteed
						case 11:
							guranteed = int.Parse(sS[1]);
							// Only the value 1 sets the flag; any other number leaves guranteedb
							// false, while the raw number still goes to RecordRequest.
							if (guranteed == 1)
								guranteedb = true;
							break;
						// prepad
						case 12:
							prepad = int.Parse(sS[1]);
							break;
						// postpad
						case 13:
							postpad = int.Parse(sS[1]);
							break;
						// input
						case 14:
							input = int.Parse(sS[1]);
							break;
						case 15:
							SUN = int.Parse(sS[1]);
							break;
						case 16:
							MON = int.Parse(sS[1]);
							break;
						case 17:
							TUE = int.Parse(sS[1]);
							break;
						case 18:
							WED = int.Parse(sS[1]);
							break;
						case 19:
							THU = int.Parse(sS[1]);
							break;
						case 20:
							FRI = int.Parse(sS[1]);
							break;
						case 21:
							SAT = int.Parse(sS[1]);
							break;
						case 22:
							submit = sS[1];
							break;
						case 23:
							// The title arrives hex-encoded, matching the EncodeHex hidden field
							// written by the form branch. ptitle keeps a title of up to 40
							// characters as is; a longer one becomes its first 37 characters plus
							// "...", so a 50-character title shrinks to 40. Only ptitle goes into
							// ProgramRequest.
							title = DecodeHex(sS[1]);
							ptitle = title;
							if (title.Length > 40)
							{
								ptitle = title.Substring(0,37) + "...";
							}
							break;
						case 24:
							tmsid = int.Parse(sS[1]);
							break;
						case 25:
							// replayid is URL-decoded rather than hex-decoded; it is the key into
							// IxteTixService.replays and the value echoed in the unit selector.
							replayid = HttpUtility.UrlDecode(sS[1]);
							break;
						case 26:
							moreInfo = DecodeHex(sS[1]);
							break;
						case 27:
							subtitle = DecodeHex(sS[1]);
							break;
						case 28:
							description = DecodeHex(sS[1]);
							break;
						case 29:
							actors = DecodeHex(sS[1]);
							break;
						case 30:
							guests = DecodeHex(sS[1]);
							break;
						case 31:
							producers = DecodeHex(sS[1]);
							break;
						case 32:
							directors = DecodeHex(sS[1]);
							break;
						case 33:
							ShowTime = int.Parse(sS[1]);
							break;
						case 34:
							startDelay = int.Parse(sS[1]);
							break;
						case 35:
							endPre = int.Parse(sS[1]);
							break;
						case 36:
							channelID = int.Parse(sS[1]);
							break;
						case 37:
							Action = sS[1];
							break;
						case 38:
							// A zero mask is ignored so the default of 127 stays, leaving every
							// day box ticked when the form is drawn.
							if (int.Parse(sS[1]) != 0)
							{
								daysofweek = int.Parse(sS[1]);
							}
							break;
						case 39:
							category = int.Parse(sS[1]);
							break;
						default:
							break;
					}
				}
			}
			
			// Clamps the delay and early end so that together they fit inside the duration; each
			// is reset to 0 if it exceeds the duration or the time left after the other. Example:
			// duration 60, endPre 10, startDelay 55 gives 55 > 50, so startDelay becomes 0; endPre
			// 10 then passes because 10 <= 60 - 0. Resetting startDelay first is why endPre is
			// tested against the reduced value.
			if (startDelay > duration || startDelay>duration-endPre)
				startDelay=0;
			
			if (endPre > duration || endPre > duration-startDelay) 
				endPre=0;

			// generate some html for page
			if ((daysofweek&1)==1)
			{
				sun = " checked";
			}
			// Bit n of daysofweek, read by shifting right n places, stands for day n counting from
			// Sunday at bit 0, matching the checkbox values 1, 2, 4 up to 64. A set bit pre-ticks
			// that box, e.g. 10 (binary 0001010) ticks Mon and Wed.
			if (((daysofweek>>1)&1)==1)
			{
				mon = " checked";
			}
			if (((daysofweek>>2)&1)==1)
			{
				tue = " checked";
			}
			if (((daysofweek>>3)&1)==1)
			{
				wed = " checked";
			}
			if (((daysofweek>>4)&1)==1)
			{
				thu = " checked";
			}
			if (((daysofweek>>5)&1)==1)
			{
				fri = " checked";
			}
			if (((daysofweek>>6)&1)==1)
			{
				sat = " checked";
			}

			// check out the replay object for model # and decide what to do
			if (submit.Equals("Schedule"))
			{
				// RecordTime is built from the posted parts with unspecified kind, so no time-zone
				// conversion happens here. An out-of-range part such as month 0 throws.
				DateTime RecordTime = new DateTime(year, month, day, hour, minute, 0, 0);

				// For any recordtype but 3, the mask becomes the sum of the ticked day boxes, e.g.
				// MON=2 and WED=8 give 10, and no ticked box gives 0. For recordtype 3 the parsed
				// or default mask is kept.
				if (recordtype != 3)
				{
					daysofweek = SUN + MON + TUE + WED + THU + FRI + SAT;
				}

				// Units whose rtvtype is 5000 or above are asked directly over HTTP; all others
				// take the queued-file path in the else branch.
				if (((ReplayType)IxteTixService.replays[replayid]).rtvtype >= 5000)
				{
					// The program start is counted in seconds from this epoch: ticks are 100 ns,
					// so dividing the tick difference by 10,000,000 gives seconds. A RecordTime
					// exactly one day after the epoch gives 86400.
					DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, 0);
					// program request
					ProgramRequest prog = new ProgramRequest(tuning, (int)((RecordTime.Ticks - start.Ticks)/10000000), duration, ptitle);
					// record request
					RecordRequest rec = new RecordRequest(RecordTime, duration, quality, tuning, recordtype, keep, guranteed, prepad, postpad, daysofweek, input, startDelay, endPre);
					
					// The unit's ip from replays becomes the host of the request URL, and both
					// request objects go into the query through their ToString output.
					string ip = ((ReplayType)IxteTixService.replays[replayid]).ip;
					byte [] data = new byte[0];
		
					string URL = string.Format("http://{0}/http_replay_guide-get_record_slots?time_based=0x1&program={1}&record_request={2}",
						ip, prog.ToString(), rec.ToString());
		
					try
					{
						// The reply body is gathered into data whether or not a length is sent.
						// Any exception during the request or read returns the error page instead.
						HttpWebRequest webGet = (HttpWebRequest)WebRequest.Create(URL);
						webGet.Method = "GET";
						HttpWebResponse webResp = (HttpWebResponse)webGet.GetResponse();
		
						if(webResp.ContentLength > 0)
						{
							// length says what it is, just read
							Stream receiveStream = webResp.GetResponseStream();
							// With a known length, each Read fills tempbytes from offset 0, and
							// the bytes read are copied to the tail of the array GrowArray
							// returns. data therefore accumulates the total received. A Read of
							// zero or less ends the loop with whatever arrived so far.
							Byte [] tempbytes = new Byte[webResp.ContentLength];
							int current = 0, read = 0;
							while (current != webResp.ContentLength)
							{
								read = receiveStream.Read(tempbytes, 0, (int)webResp.ContentLength);
								if (read <= 0)
								{
									break;
								}
								current += read;
								data = GrowArray(data, read);
								Array.Copy(tempbytes, 0, data, data.Length-read, read);
							}
						}
						else // no length, it returns it when it's done.
						{
							// Without a length, the body is read as text to the end and stored as
							// ASCII bytes, so any character outside ASCII is replaced.
							StreamReader streamRead = new StreamReader(webResp.GetResponseStream());
							string result = streamRead.ReadToEnd();
		
							// Allocate space for the incoming file and read it
							data = GrowArray(data, result.Length);
							Array.Copy(System.Text.Encoding.ASCII.GetBytes(result), 0, data, data.Length-result.Length, result.Length);
						}
						webResp.Close();
					}
					catch (Exception e)
					{
						return "<HTML><FONT FACE=\"Verdana\">ERROR: Error while contacting the ReplayTV Unit."; 
					}
		
					string slots = System.Text.Encoding.Default.GetString(data);
		
					// n_slots=0x0 indicates no slots
					if (Regex.IsMatch(slots, "n_slots=0x0"))
					{
						return "<HTML><FONT FACE=\"Verdana\">ERROR: Unable to schedule recording.  Replay told us there weren't any slots.";
					}
					else
					{
						// The reply text is treated as fixed-width: the first 31 characters are
						// dropped and the rest is cut into 224-character slot records. A remaining
						// length of 448 gives 2 slots, and a remainder under 224 is ignored.
						slots = slots.Substring(31);
						string form = "<HTML><FORM ACTION=\"/manage/DoSlotRecord\" METHOD=\"GET\">"+
									  "<INPUT TYPE=\"HIDDEN\" NAME=\"replayid\" VALUE=\""+HttpUtility.HtmlEncode(replayid)+"\">"+
									  "<INPUT TYPE=\"HIDDEN\" NAME=\"quality\" VALUE=\""+quality+"\">"+
									  "<FONT FACE=\"Verdana\" SIZE=\"2\">Please pick the appropriate timeslot:</FONT><BR>";
						int n_slots = slots.Length / 224;
					
						// A single slot is booked at once by passing it to DoSlotRecord with the
						// same quality and replayid, skipping the choice form.
						if (n_slots == 1)
						{
							return DoSlotRecord("slotdata=" + slots+"&quality="+quality+"&replayid="+replayid);
						}
					
						for (int i = 0; i < n_slots; i++)
						{
							// Within each record, hex fields at fixed offsets give the year,
							// month, day, hour and minute (four digits each, starting at offset 8)
							// and the duration (eight digits at offset 40). The text from offset
							// 152 is hex-decoded and cut after its first ")"; with no ")", IndexOf
							// gives -1 and the cut leaves an empty string. The time is converted
							// to local time for display only.
							string temp = slots.Substring(i*224,224);
					
							DateTime dt = new DateTime(Convert.ToInt32(temp.Substring(8, 4), 16),
								Convert.ToInt32(temp.Substring(12, 4), 16), 
								Convert.ToInt32(temp.Substring(16, 4), 16), 
								Convert.ToInt32(temp.Substring(20, 4), 16), 
								Convert.ToInt32(temp.Substring(24, 4), 16), 
								0, 0).ToLocalTime();
				
							int dur = Convert.ToInt32(temp.Substring(40, 8), 16);
							string modelnum = DecodeHex(temp.Substring(152));
							modelnum = modelnum.Substring(0, modelnum.IndexOf(")")+1);
							// Each radio button carries the whole 224-character record as
							// slotdata, which the form posts on to DoSlotRecord.
							form += "<input type=\"radio\" value=\"" + temp + "\" name=\"slotdata\">";
							form += "<FONT FACE=\"Verdana\" SIZE=\"1\">" + string.Format("{0:yyyy-MM-dd HH:mm}", dt) + " (" + dur + "m) " + HttpUtility.HtmlEncode(title) + " " +  HttpUtility.HtmlEncode(modelnum) + "</FONT><BR>";
						}
					
						form += "<INPUT TYPE=\"SUBMIT\" VALUE=\"SCHEDULE\" NAME=\"SCHEDULE\"></FORM></HTML>";
					
						return form;
					}
				}
				else
				{
					// older units: queue the request in a file for the next connection
					bool ca = true;
					// Older units get an XML request appended to a file named after the unit's
					// serial, to be picked up on the next connection. recordtype 3 means one show:
					// recordAllEpisodes becomes false and keep is forced to 1.
					if (recordtype == 3)
					{
						ca = false;
					}
					// The padding attributes use format slots {9} and {10}. When a pad is 0 its
					// attribute text is dropped, and AppendFormat leaves that argument unused.
					string cshowguardmin = " showGuardMinutes=\"{9}\"";
					string cearlystartmin = " earlyStartMinutes=\"{10}\"";
					if (postpad == 0)
					{
						cshowguardmin = "";
					}
					if (prepad ==0)
					{
						cearlystartmin = "";
					}
					if (!ca)
					{
						keep = 1;
					}

					StringBuilder todoxml = new StringBuilder();
					string fileName = IxteTixService.aPath + "\\" + ((ReplayType)IxteTixService.replays[replayid]).serial+".xact.data";
					
					FileStream ds = null;
					
					// A missing file is created. An existing one is opened for append, and the new
					// entry is preceded by a newline.
					if (!File.Exists(fileName))
					{
						ds = new FileStream(fileName, FileMode.OpenOrCreate);
					}
					else
					{
						ds = new FileStream(fileName, FileMode.Append);
						todoxml.Append("\n");
					}
					
					
					todoxml.Append("<request reqID=\"0\" reqName=\"AddReplayChannelShow\"> \n");
					// headendID, inputSource, device and tuning are fixed literals. startTimeGMT
					// writes RecordTime as year-month-day hours:minutes:seconds followed by ".0".
					// quality is the qualitys text, and the two flags are written as lower-case
					// "true" or "false".
					todoxml.AppendFormat(
						"\t<params headendID=\"{0}\" TMSID=\"{1}\" inputSource=\"REPLAYTV\" device=\"@\" tuning=\"0\" startTimeGMT=\"{2:yyyy-MM-dd HH:mm:ss.0}\" durationInMinutes=\"{3}\" quality=\"{4}\" isManualRecording=\"false\" guaranteedRecord=\"{5}\" recordAllEpisodes=\"{6}\" numEpisodes=\"{7}\" weekdayFlags=\"{8}\"" +
						cshowguardmin +
						cearlystartmin +
						" />\n",
						"IXTETIX01",
						tmsid,
						RecordTime,
						duration,
						qualitys,
						guranteedb.ToString().ToLower(),
						ca.ToString().ToLower(),
						keep,
						daysofweek,
						postpad,
						prepad
						);
					todoxml.Append("</request>\n");
					
					// Each entry is a 32-byte header followed by the XML. Bytes 16 to 19 hold the
					// XML character count from ReplayIntToByte, the bytes set here are fixed
					// values, and every other header byte stays zero.
					byte[] buffer = new byte[32];
					buffer[5]=0;
					buffer[6]=0;
					buffer[7]=0;
					buffer[25]=1;
					buffer[26]=169;
					buffer[27]=130;
					Array.Copy(ReplayIntToByte(todoxml.ToString().Length, 4), 0, buffer, 16, 4);
					// The buffer is extended by the XML length, the XML encoded with the default
					// encoding is copied to its tail, and the whole entry is then written and the
					// file closed.
					buffer = GrowArray(buffer, todoxml.ToString().Length);
					
					Array.Copy(System.Text.Encoding.Default.GetBytes(todoxml.ToString()), 0, buffer, buffer.Length-System.Text.Encoding.Default.GetBytes(todoxml.ToString()).Length, System.Text.Encoding.Default.GetBytes(todoxml.ToString()).Length);
					
					ds.Write(buffer, 0, buffer.Length);
					
					ds.Flush();
					ds.Close();
					
					return "<HTML><FONT FACE=\"Verdana\">Appended to schedule for next connection.";
				}
			}
			else if (submit.Equals("Change"))
			{
				// Change sends new options for a show already scheduled. recordtype 3 forces all
				// seven days (127); otherwise the ticked boxes are summed as for Schedule.
				DateTime RecordTime = new DateTime(year, month, day, hour, minute, 0, 0);
				
				if (recordtype == 3)
				{
					daysofweek = 127;
				}
				else
				{
					// As for Schedule: the ticked day checkboxes.
					daysofweek = SUN + MON + TUE + WED + THU + FRI + SAT;
				}
	
				// Only units with rtvtype 5000 or above are contacted. For any other unit no
				// branch runs here, and the method returns the still-empty StringBuilder as an
				// empty string.
				if (((ReplayType)IxteTixService.replays[replayid]).rtvtype >= 5000)
				{
					// record request
					RecordRequest rec = new RecordRequest(RecordTime, duration, quality, tuning, recordtype, keep, guranteed, prepad, postpad, daysofweek, input, startDelay, endPre);
					
					string ip = ((ReplayType)IxteTixService.replays[replayid]).ip;
					byte [] data = new byte[0];
		
					// channelID is written as lowercase hex of at least two digits, e.g. 10 gives
					// "0a" and 300 gives "12c".
					string URL = string.Format("http://{0}/http_replay_guide-change_record_options?channel_id={1}&record_request={2}",
						ip, string.Format("{0:x2}",channelID), rec.ToString());

					try
					{
						HttpWebRequest webGet = (HttpWebRequest)WebRequest.Create(URL);
						webGet.Method = "GET";
						HttpWebResponse webResp = (HttpWebResponse)webGet.GetResponse();
		
						if(webResp.ContentLength > 0)
						{
							// length says what it is, just read
							Stream receiveStream = webResp.GetResponseStream();
							Byte [] tempbytes = new Byte[webResp.ContentLength];
							int current = 0, read = 0;
							while (current != webResp.ContentLength)
							{
								read = receiveStream.Read(tempbytes, 0, (int)webResp.ContentLength);
								if (read <= 0)
								{
									break;
								}
								current += read;
								data = GrowArray(data, read);
								Array.Copy(tempbytes, 0, data, data.Length-read, read);
							}
						}
						else // no length, it returns it when it's done.
						{
							StreamReader streamRead = new StreamReader(webResp.GetResponseStream());
							string result = streamRead.ReadToEnd();
		
							// Allocate space for the incoming file and read it
							data = GrowArray(data, result.Length);
							Array.Copy(System.Text.Encoding.ASCII.GetBytes(result), 0, data, data.Length-result.Length, result.Length);
						}
						webResp.Close();
					}
					catch (Exception e)
					{
						return "<HTML><FONT FACE=\"Verdana\">ERROR: Error while contacting the ReplayTV Unit."; 
					}
		
					// The first eight characters of the reply are a status, and "00000000" means
					// success. A reply shorter than eight characters throws from Substring.
					string status = System.Text.Encoding.Default.GetString(data).Substring(0, 8);
		
					if (status.Equals("00000000"))
					{
						return "<HTML><FONT FACE=\"Verdana\">Record options changed for "+HttpUtility.HtmlEncode(title)+".<BR>Don't forget to rebuild ToDo.";
					}
					else
					{
						return "<HTML><FONT FACE=\"Verdana\">Failed to change record options for "+HttpUtility.HtmlEncode(title)+".";
					}
				}
			}
			else
			{
				// Any other submit value draws the form. Its hidden fields carry the show data
				// back, and the submit button's value is Action, so pressing it re-enters this
				// method with submit set to that action.
				string todoDate = "";
				html.Append("<HTML>\n");
				html.Append("<title>IxteTix - "+HttpUtility.HtmlEncode(title)+"</title>");
				html.Append("<body bgcolor=\"#CCCCFF\"");
				html.Append("\t<B>"+HttpUtility.HtmlEncode(Action)+" the show: </B><BR>\n");
				html.Append("\t<B>"+HttpUtility.HtmlEncode(title)+"</B><BR>\n");
				// A non-empty moreInfo is shown in place of the subtitle and description.
				if (moreInfo.Length < 1)
				{
					html.Append("\t<FONT SIZE=\"2\">"+subtitle +" "+description+"</FONT>");
				}
				else
				{
					html.Append("\t<FONT SIZE=\"2\">"+moreInfo+"</FONT>");
				}

				// Each credit line appears only when its text has more than one character.
				if (actors.Length > 1)
				{
					html.Append("\t<FONT SIZE=\"2\"><B>Actor(s): </B>"+HttpUtility.HtmlEncode(actors)+"</FONT><BR>\n");
				}
				if (guests.Length > 1)
				{
					html.Append("\t<FONT SIZE=\"2\"><B>Guest(s): </B>"+HttpUtility.HtmlEncode(guests)+"</FONT><BR>\n");
				}
				if (producers.Length > 1)
				{
					html.Append("\t<FONT SIZE=\"2\"><B>Producer(s): </B>"+HttpUtility.HtmlEncode(producers)+"</FONT><BR>\n");
				}
				if (directors.Length > 1)
				{
					html.Append("\t<FONT SIZE=\"2\"><B>Director(s): </B>"+HttpUtility.HtmlEncode(directors)+"</FONT>");
				}
				html.Append("\t<BR>\n<FONT SIZE=\"2\"><B>Start Time: </B>" + IxteTixService.MakeTime(ShowTime).ToLocalTime() + "</FONT><BR>\n");
				html.Append("\t<FONT SIZE=\"2\"><B>Duration: </B>"+duration+"m</FONT><BR>\n");
				html.Append("\t<FORM METHOD=\"GET\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"year\" VALUE=\""+year+"\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"month\" VALUE=\""+month+"\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"day\" VALUE=\""+day+"\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"hour\" VALUE=\""+hour+"\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"minute\" VALUE=\""+minute+"\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"duration\" VALUE=\""+duration+"\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"tuning\" VALUE=\""+tuning+"\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"tmsid\" VALUE=\""+tmsid+"\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"channelID\" VALUE=\""+channelID+"\">\n");
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"category\" VALUE=\""+category+"\">\n");
				// The title is posted back hex-encoded, and case 23 decodes it on the next
				// request.
				html.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"title\" VALUE=\""+EncodeHex(title)+"\">\n");
				html.Append("<table>\n");
				html.Append("\t\t<tr><td align=right><B>Replay: </B></td><td><SELECT NAME=\"replayid\">");
				string replayOptions = "";
				// The selector lists every unit except those with rtvtype 4998 or 4999. In Change
				// mode only the posted replayid is offered.
				for (int index = 0; index < IxteTixService.replays.Count; index++)
				{
					ReplayType other = (ReplayType)IxteTixService.replays.GetByIndex(index);
					if (other.rtvtype != 4998 && other.rtvtype != 4999)
					{
						replayOptions += "<OPTION VALUE=\"" + HttpUtility.HtmlEncode(other.name) + "\">" + HttpUtility.HtmlEncode(other.name);
					}
				}
				if (Action == "Change")
				{
					html.Append("<OPTION VALUE=\"" + HttpUtility.HtmlEncode(replayid) + "\">" + HttpUtility.HtmlEncode(replayid));
				}
				else
				{
					html.Append(replayOptions);
				}
				html.Append("</SELECT><BR></td></tr>\n");
				if (inputs > 1)
				{
					html.Append("\t<tr><td align=right><B>A/V Source: </B></td><td><select size=\"1\" name=\"input\"><option value=\"0\"> Raw RF</option><option value=\"1\"> Line 1 Direct</option><option value=\"2\"> Line 2 Direct</option><option value=\"3\" selected> Tuner</option></select><BR></td></tr>\n");
				}
				html.Append("\t<tr><td align=right><B>Record: </B></td><td><select size=\"1\" name=\"recordtype\"><option value=\"1\">First run and repeats/All Shows</option><option value=\"2\">First run episodes (5k only)</option><option value=\"3\">This show only</option></select><BR></td></tr>\n");
				html.Append("\t<tr><td align=right><B>Quality: </B></td><td><select size=\"1\" name=\"quality\"><option value=\"2\" selected>Standard</option><option value=\"1\">Medium</option><option value=\"0\">High</option></select><BR></td></tr>\n");
				string strEpisode = "";
				// Episodes to keep run from 1 to 20. The option matching keep is marked SELECTED
				// by string replacement, so a keep outside that range marks none and the browser
				// shows the first option.
				for (int i = 1; i <= 20; i++)
				{
					strEpisode += "<option value=\"" + i + "\"> "+i+"</option>";
				}

				todoDate = "	<tr><td align=right><B>Episodes to Keep: </B></td><td><select size=\"1\" name=\"keep\">"+strEpisode+"</select><BR></td></tr>\n";

				html.Append(todoDate.Replace("<option value=\""+keep+"\"> "+keep+"</option>","<option SELECTED=\"selected\" value=\""+keep+"\"> "+keep+"</option>"));
		
				html.Append("\t<tr><td align=right><B>Delete oldest/Guranteed: </B></td><td><select size=\"1\" name=\"guranteed\"><option value=\"1\">Only for new episode/Yes</option><option value=\"0\">If space needed/No</option></select><BR></td></tr>\n");
				// The checkbox values 1 to 64 are the day bits, so summing the posted values in
				// the Schedule and Change branches rebuilds the mask.
				html.Append("\t<tr><td align=right><B>Record shows on: </B></td><td><input type=checkbox name=\"SUN\" value=\"1\""+sun+">Sun.<input type=checkbox name=\"MON\" value=\"2\""+mon+"> Mon.<input type=checkbox name=\"TUE\" value=\"4\""+tue+"> Tue.<input type=checkbox name=\"WED\" value=\"8\""+wed+"> Wed.<input type=checkbox name=\"THU\" value=\"16\""+thu+"> Thu.<input type=checkbox name=\"FRI\" value=\"32\""+fri+"> Fri.<input type=checkbox name=\"SAT\" value=\"64\""+sat+"> Sat.<BR></td></tr>\n");
				html.Append("\t<tr><td align=right><B>Start recording: </B></td><td><input type=text size=\"3\" name=\"prepad\" value=\""+prepad+"\"> min. before<BR></td></tr>\n");
				html.Append("\t<tr><td align=right><B>End recording: </B></td><td><input type=text size=\"3\" name=\"postpad\" value=\""+postpad+"\"> min. after<BR></td></tr>\n");
				// The delay and early-end boxes always start at 0 rather than echoing the posted
				// values.
				html.Append("\t<tr><td align=right><B>Delay recording: </B></td><td><input type=text size=\"3\" name=\"startDelay\" value=\"0\"> min. after start<BR></td></tr>\n");
				html.Append("\t<tr><td align=right><B>End early: </B></td><td><input type=text size=\"3\" name=\"endPre\" value=\"0\"> min. before end<BR></td></tr>\n");
				html.Append("\t<tr><td align=right><INPUT TYPE=\"SUBMIT\" NAME=\"submit\" VALUE=\""+HttpUtility.HtmlEncode(Action)+"\"></td></tr>\n");
				html.Append("\t</FORM>\n");
				html.Append("\t</TABLE>\n");
	    
				html.Append("\t</BODY>\n");
				html.Append("</HTML>\n");
			}
			
			// The form branch returns the built page, and the other branches return their own
			// pages. Only Change on an older unit reaches here with nothing appended.
			return html.ToString();
		}
	}
}
