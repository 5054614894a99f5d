using System.Threading;

namespace Nimbus
{
  internal class SoundLoadParser : Parser
  {
    private ManualResetEventSlim trigger;
    public DeviceConnection.operationModeId DetectedMode { get; set; }
    
    /// <summary>
    /// The pattern matches either load outcome, so the event only signals that a reply arrived;
    /// DetectedMode is never set here.
    /// </summary>
    public SoundLoadParser(ManualResetEventSlim eventToTrigger) : base("Loaded+|Failed+")
    {
      this.trigger = eventToTrigger;
    }

    /// <summary>
    /// Signals the event when a load result is received.
    /// </summary>
    /// <param name="contents">Received command</param>
    public override bool ParseCommand(string contents)
    {
      // Which of the two outcomes arrived is not recorded.
      this.trigger.Set();
      return true;
    }
  }
}
