/*
 * Each OnCycle copies the touch-up flag and index of one axis group from the shared table. While
 * the group is not both initialized and online it reports false and 0 instead.
 */
namespace MxA
{
	public class KRC_READTOUCHUPSTATE
	{
		public short AXISGROUPIDX;
		public bool VALID
		{
			get;
			private set;
		}
		public bool TOUCHUP
		{
			get;
			private set;
		}
		public short INDEX
		{
			get;
			private set;
		}
		public bool ERROR
		{
			get;
			private set;
		}
		public int ERRORID
		{
			get;
			private set;
		}
		public void OnCycle()
		{
			// With an index outside 1 to 5, ERRORID becomes 506 and VALID, TOUCHUP and INDEX keep
			// their last values.
			bool flag = this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5;
			if (flag)
			{
				this.ERRORID = 506;
				this.ERROR = true;
			}
			else
			{
				this.ERRORID = 0;
				this.ERROR = false;
				this.VALID = (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE);
				bool vALID = this.VALID;
				if (vALID)
				{
					this.TOUCHUP = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.TOUCHUP;
					this.INDEX = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.TOUCHUP_INDEX;
				}
				else
				{
					this.TOUCHUP = false;
					this.INDEX = 0;
				}
			}
		}
	}
}
