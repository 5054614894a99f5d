using System;
using System.Linq;
using System.Threading;

namespace Nimbus
{
	class FileReceiverParser : Parser
	{
		private ManualResetEvent trigger;
		public bool ReceivingIsOk { get; set; }
		private Srec srecParser;

		/// <summary>
		/// Matches a load error or an S-record line; each S-record is added to srecParser.
		/// </summary>
		public FileReceiverParser(ManualResetEvent eventToTrigger, Srec receiver) :base(@"^(fsys: load: error)|(S[123789]+)")
		{
			this.trigger = eventToTrigger;
			this.srecParser = receiver;
			this.ReceivingIsOk = false;
		}

		public override bool ParseCommand(string contents)
		{
			if(contents.Contains("fsys: load: error"))
			{
				this.ReceivingIsOk = false;
				this.trigger.Set();
			}
			else
			{
				srecParser.AppendSrecord(contents);
				// A jump address marks the end record, so the transfer is complete, and good when
				// the addresses have no gap.
				if(srecParser.JumpAddress.HasValue)
				{
					this.ReceivingIsOk = srecParser.IsContinuous;
					this.trigger.Set();
				}
				// A gap in addresses ends the transfer as failed, even after the success check
				// above.
				if(!srecParser.IsContinuous)
				{
					this.ReceivingIsOk = false;
					this.trigger.Set();
				}
			}
			// Returns false, unlike the other parsers, so S-record lines are treated differently
			// by the container.
			return false;
		}
	}
}
