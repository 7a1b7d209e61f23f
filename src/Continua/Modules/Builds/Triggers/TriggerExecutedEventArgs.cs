/*
 * Event data that carries the executed trigger, which the constructor sets.
 */
using System;

namespace Continua.Modules.Builds.Triggers
{
  public class TriggerExecutedEventArgs : EventArgs
  {
    public TriggerExecutedEventArgs(Trigger trigger) {
      Trigger = trigger;
    }

    public Trigger Trigger { get; set; }
  }
}
