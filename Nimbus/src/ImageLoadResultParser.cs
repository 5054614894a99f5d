/*
 * Records an image-load outcome: LoadIsOk is true when the reply contains "ok" anywhere and false
 * otherwise, and the event is set either way. It starts true before any reply.
 */
using System;
using System.Linq;
using System.Threading;

namespace Nimbus
{
  class ImageLoadResultParser : Parser
  {
    ManualResetEvent trigger;
    public bool LoadIsOk;
    public ImageLoadResultParser(ManualResetEvent eventToTrigger) : base("Image ")
    {
      this.trigger = eventToTrigger;
      LoadIsOk = true;
    }

    public override bool ParseCommand(string contents)
    {
      if(contents.Contains("ok"))
      {
        LoadIsOk = true;
      }
      else
      {
        LoadIsOk = false;
      }
      this.trigger.Set();
      return true;
    }
  }
}
