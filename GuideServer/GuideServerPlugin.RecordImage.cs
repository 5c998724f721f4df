namespace IxteTix
{
    using System;
    using System.Web;
    using IxteTix;

    public partial class GuideServerPlugin
    {
        #region Class Methods

        private string GetRecordImage(string replayName, string programID, int tmsid, int channel, int unixtime, int duration)
        {
            // Keep these showing this record is in the todo list
            todoStart = 0;
            todoDur = 0;

            int type = 0;
            bool openEnded = false;
            string maybeTaping = "yes";
            // Returned unchanged when no entry matches or when an exception is thrown part-way
            // through the scan.
            string state = "none|none";

            // Get the serial number of the replayName by looking it up in replays table
            string serialNo = ((Replay.ReplayType)IxteTixService.replays[replayName]).serial;
            string color = ((Replay.ReplayType)IxteTixService.replays[replayName]).color;
            try
            {
                for (int i = 0; i < IxteTixService.realTodo.Count; i++)
                {
                    object[] todo = (object[])IxteTixService.realTodo[i];

                    // Data from the guide (progInfo)
                    string pid = (string)todo[2];     // ProgramID
                    long timefrom = unixtime;         // time
                    long timeto = unixtime + duration;// stop time
                                                      // Data from the TiVos RealTodo
                    long istart = (int)todo[4];      // todo start time
                    long iend = istart + (int)todo[12]; // todo end time
                    if ((string)todo[0] == serialNo && (int)todo[3] == tmsid)
                    {
                        // An entry matches when its start time and ProgramID both equal the
                        // program's, or when its ID starts with "MR" and its time range overlaps
                        // the program's. For example, a program at 1000 lasting 1800 covers 1000
                        // to 2800. An entry from 900 to 1200 overlaps it through the first time
                        // test.
                        if ((((int)todo[4] == unixtime) && (pid == programID))
                            || ((pid.StartsWith("MR")) &&
                            (((istart <= timefrom) && (iend > timefrom)) ||
                            ((istart < timeto) && (iend >= timeto)) ||
                            ((timefrom <= istart) && (timeto > istart)) ||
                            ((timefrom < iend) && (timeto >= iend))))
                        )
                        {
                            type = (int)todo[10];
                            if ((int)todo[11] == 1)
                            {
                                openEnded = false;
                            }
                            else
                            {
                                openEnded = true;
                            }
                            // Maps 1 to "no", -1 to "maybe", and every other value to "yes".
                            switch ((int)todo[6])
                            {
                                case 1:
                                    maybeTaping = "no";
                                    break;
                                case 0:
                                default:
                                    maybeTaping = "yes";
                                    break;
                                case -1:
                                    maybeTaping = "maybe";
                                    break;
                            }

                            // Start/stop of the icons
                            todoStart = unixtime - ((int)todo[8] * 60);
                            todoDur = (duration / 60) + (int)todo[8] + (int)todo[9];

                            switch (type)
                            {
                                case 4:
                                    continue;

                                case 3:
                                    if (openEnded == true)
                                    {
                                        // Recording is possibly open ended - take its start and length from the todo entry
                                        todoStart = (int)todo[4];
                                        todoDur = (int)todo[12] / 60;
                                        state = "color=" + color + "&type=single.open|" + maybeTaping;
                                    }
                                    else
                                    {
                                        state = "color=" + color + "&type=single|" + maybeTaping;
                                    }
                                    continue;

                                case 2:
                                    state = "color=" + color + "&type=theme|" + maybeTaping;
                                    continue;

                                case 1:
                                    if (openEnded == true)
                                    {
                                        todoStart = (int)todo[4];
                                        todoDur = (int)todo[12] / 60;
                                        state = "color=" + color + "&type=double.open|" + maybeTaping;
                                    }
                                    else
                                    {
                                        state = "color=" + color + "&type=double|" + maybeTaping;
                                    }
                                    continue;

                                case 0:
                                default:
                                    // Type 0 and any unlisted type reset state, even when an
                                    // earlier entry had matched.
                                    state = "none|none";
                                    continue;
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return state;
        }

        private string FixupFilename(string FileName)
        {
            try
            {
                // Path separators and wildcards become dots, colons and pipes become dashes, and
                // apostrophes and commas are removed. For example, "a:b/c?" becomes "a-b.c.".
                FileName = FileName.Replace("\\", ".");
                FileName = FileName.Replace("/", ".");
                FileName = FileName.Replace(":", "-");
                FileName = FileName.Replace("*", ".");
                FileName = FileName.Replace("?", ".");
                FileName = FileName.Replace("\\", ".");
                FileName = FileName.Replace("<", ".");
                FileName = FileName.Replace(">", ".");
                FileName = FileName.Replace("|", "-");
                FileName = FileName.Replace("\"", ".");
                FileName = FileName.Replace("'", "");
                FileName = FileName.Replace(",", "");
            }
            catch
            {
            }
            return FileName;
        }
        #endregion Class Methods
    }
}
