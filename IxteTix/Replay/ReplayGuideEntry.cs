/*
 * Holds one guide entry's scheduling fields and computes a Priority number from them in either
 * constructor. The two constructors store the same fields, except that the second takes a Boost
 * value into secondsAllocated. They weigh channel type, creation time and padding by different
 * formulas. numScheduled and channelOffset take no parameter and keep 0.
 */
namespace IxteTix.Replay
{
	public class ReplayGuideEntry
	{
		public int	    tmsid;
		public string	showTitle;
		public string	epTitle;
		public int		createTime;
		public int		daysOfWeek;
		public int		channelType;
		public int		showTime;
		public int		showDuration;
		public int		channelTuning;
		public int		isValid;
		public int		autorecord;
		
		public double	Priority;
		
		public int		Guaranteed;
		public int		numScheduled = 0;
		public int		beforePadding = 0;
		public int		afterPadding = 0;
		public int		spaceAllocated = 0;
		public int		secondsAllocated = 0;
		public int		realTuning;
		public int		flags;
		public string	callSign;	
		public string	headEnd;	
		public int		channelID;
		public int		channelOffset = 0;
		public int		category = 255;
		public int		keep = 5;
		/// <summary>
		/// Told apart from the other overload by where the two strings fall: ten ints sit between
		/// epTitle and callSign here, eleven there.
		/// </summary>
		public ReplayGuideEntry(int tmsid, string showTitle, string epTitle, int createTime, int daysOfWeek, int channelType, int showTime, int showDuration, int channelTuning, int isValid, int Guaranteed, int autorecord, int realTuning, string callSign, string headEnd, int beforePadding, int afterPadding, int flags, int spaceAllocated, int secondsAllocated, int channelID, int category, int keep) 
		{
			this.tmsid = tmsid;
			this.showTitle = showTitle;
			this.epTitle = epTitle;
			this.createTime = createTime;
			this.daysOfWeek = daysOfWeek;
			this.channelType = channelType;
			this.showTime = showTime;
			this.showDuration = showDuration;
			this.channelTuning = channelTuning;
			this.isValid = isValid;
			this.autorecord = autorecord;
			this.spaceAllocated = spaceAllocated;
			this.secondsAllocated = secondsAllocated;
			this.realTuning = realTuning;
			this.callSign = callSign;
			this.headEnd = headEnd;
			this.beforePadding = beforePadding;
			this.afterPadding = afterPadding;
			this.flags = flags;
			this.channelID = channelID;
			this.category = category;
			this.keep = keep;
			this.Guaranteed = Guaranteed;
			
			// This local Priority shadows the field until the last line. Guaranteed adds 100, and
			// channel types 3, 1, 2 and 4 add 11, 10, 6 and 5; any other type adds nothing.
			double Priority = 0;
			double CreateAdd = 0;
			if (this.Guaranteed != 0) Priority += 100;
			if (this.channelType == 3) Priority += 11;
			if (this.channelType == 1) Priority += 10;
			if (this.channelType == 2) Priority += 6;
			if (this.channelType == 4) Priority += 5;

			if (this.channelType == 1 || this.channelType == 3) {
				// This is double division, so a createTime of 0 gives infinity rather than an
				// exception, and a larger createTime lowers the bonus. A beforePadding of 100
				// likewise divides by zero.
				CreateAdd = 100000000d/this.createTime;
				if (beforePadding > 0) {
					CreateAdd += 100d/(100-beforePadding);
				}
			}
			else {
				// Other channel types use the reciprocal of channelTuning instead.
				CreateAdd = 1d/this.channelTuning;
			}

			if (this.spaceAllocated != 0) Priority += 1;
			if (this.secondsAllocated != 0) Priority += 1;
			// Example: Guaranteed 1, type 1, createTime 50000000, beforePadding 50, spaceAllocated
			// non-zero. That gives 100+10+1 plus 2+2, so 115.
			this.Priority = Priority+CreateAdd;
		}

		public ReplayGuideEntry(int tmsid, string showTitle, string epTitle, int createTime, int daysOfWeek, int channelType, int showTime, int showDuration, int channelTuning, int isValid, int Guaranteed, int Boost, int autorecord, int realTuning, string callSign, string headEnd, int beforePadding, int afterPadding, int flags, int spaceAllocated, int channelID, int category, int keep) 
		{
			this.tmsid = tmsid;
			this.showTitle = showTitle;
			this.epTitle = epTitle;
			this.createTime = createTime;
			this.daysOfWeek = daysOfWeek;
			this.channelType = channelType;
			this.showTime = showTime;
			this.showDuration = showDuration;
			this.channelTuning = channelTuning;
			this.isValid = isValid;
			this.autorecord = autorecord;
			this.spaceAllocated = spaceAllocated;
			// Boost is stored as secondsAllocated, so below it adds its own value and also the +1
			// for being non-zero.
			this.secondsAllocated = Boost;
			this.realTuning = realTuning;
			this.callSign = callSign;
			this.headEnd = headEnd;
			this.beforePadding = beforePadding;
			this.afterPadding = afterPadding;
			this.flags = flags;
			this.channelID = channelID;
			this.category = category;
			this.keep = keep;
			this.Guaranteed = Guaranteed;
			
			double Priority = 0;
			// CreateAdd starts at 1, so types 1 and 3 add 10000 and the rest add 10, before
			// padding is counted.
			double CreateAdd = 1;
			if (this.channelType == 1 || this.channelType == 3) {
				Priority += 10000*CreateAdd;
				if (beforePadding > 0) {
					CreateAdd += 100d/(100-beforePadding);
				}
			}
			else {
				Priority += this.secondsAllocated;
				Priority += (10*CreateAdd);

			}

			if (this.Guaranteed != 0) Priority += 1;
			if (this.spaceAllocated != 0) Priority += 1;
			if (this.secondsAllocated != 0) Priority += 1;
			
			// Here a larger createTime raises the priority slightly. Type 2, Boost 30, Guaranteed
			// 1, no space and createTime 1000000000 give 30+10+1+1 = 42, plus 1.1, so 43.1.
			CreateAdd += (this.createTime)/(1e10);
			this.Priority = Priority+CreateAdd;
		}
	}
}
