/*
 * Two parsers with the same behaviour. Each sets its ManualResetEvent when the text contains
 * either "Baudrate ok" or "Baudrate set", so a waiter is released by whichever reply arrives. Both
 * return true in every case.
 */
using System;
using System.Linq;
using System.Threading;

namespace Nimbus
{
	class BaudrateHandshakeOkParser : Parser
	{
		private ManualResetEvent signal;
		public BaudrateHandshakeOkParser(ManualResetEvent signalToTrigger) : base("Baudrate ok")
		{
			signal = signalToTrigger;
		}

		public override bool ParseCommand(string contents)
		{
			// Both phrases are tested here, not only the one passed to the base constructor.
			if(contents.Contains("Baudrate ok")||contents.Contains("Baudrate set"))
			{			
				signal.Set();
			}
			return true;
		}
	}
	class BaudrateHandshakeSetParser : Parser
	{
		private ManualResetEvent signal;
		public BaudrateHandshakeSetParser(ManualResetEvent signalToTrigger) : base("Baudrate set")
		{
			signal = signalToTrigger;
		}

		public override bool ParseCommand(string contents)
		{
			if(contents.Contains("Baudrate ok")||contents.Contains("Baudrate set"))
			{			
				signal.Set();
			}
			return true;
		}
	}
}
