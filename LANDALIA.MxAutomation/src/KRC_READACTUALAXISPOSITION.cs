namespace MxA
{
	public class KRC_READACTUALAXISPOSITION
	{
		public short AXISGROUPIDX = 0;
		public bool VALID { get; private set; } = false;

		public E6AXIS _AXISPOSITION = new E6AXIS();

		/// <summary>
		/// The private setter copies into the existing _AXISPOSITION object, so the public field
		/// and the property refer to the same instance across cycles.
		/// </summary>
		public E6AXIS AXISPOSITION { get { return _AXISPOSITION; } private set { _AXISPOSITION.CopyFrom(value); } }

		public float A1 { get; private set; } = 0F;

		public float A2 { get; private set; } = 0F;

		public float A3 { get; private set; } = 0F;

		public float A4 { get; private set; } = 0F;

		public float A5 { get; private set; } = 0F;

		public float A6 { get; private set; } = 0F;

		public float E1 { get; private set; } = 0F;

		public float E2 { get; private set; } = 0F;

		public float E3 { get; private set; } = 0F;

		public float E4 { get; private set; } = 0F;

		public float E5 { get; private set; } = 0F;

		public float E6 { get; private set; } = 0F;

		public void OnCycle()
		{
			// Out-of-range indices such as 0 or 6 only clear VALID and return, leaving every
			// position value from the last valid cycle in place.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				VALID = false;
				return;
			}
			AXISPOSITION = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT;
			A1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.A1;
			A2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.A2;
			A3 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.A3;
			A4 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.A4;
			A5 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.A5;
			A6 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.A6;
			E1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.E1;
			E2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.E2;
			E3 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.E3;
			E4 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.E4;
			E5 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.E5;
			E6 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT.E6;
			// The values above are copied even when VALID comes out false. VALID is true only if
			// the group's actual axis data is flagged valid and the group is both initialized and
			// online.
			VALID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACTVALID && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE;
		}
	}
}
