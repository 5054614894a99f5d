/*
 * Records whether a current-measurement reply contains " ok". The event is set for every reply, so
 * a waiter is released on success and failure alike.
 */
using System;
using System.Linq;
using System.Threading;

namespace Nimbus
{
	class CurrentCalibrationParser : Parser
	{
		public bool ok;

		ManualResetEventSlim eventToTrigger;
		public CurrentCalibrationParser(ManualResetEventSlim trigger) : base("current meas")
		{
			ok = false;
			eventToTrigger = trigger;
		}

		public override bool ParseCommand(string contents)
		{
			if (contents.Contains(" ok"))
			{
				ok = true;
			}
			eventToTrigger.Set();
			return true;
		}

	}
}
