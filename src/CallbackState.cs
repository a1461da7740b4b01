/*
 * Holds one registered timer callback: its request details, the delegate to run, and when its
 * countdown last began.
 */
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;
using System;

namespace NationalInstruments.Skyline.Timer
{
   public class CallbackState
   {
      public TimerCallbackInfo CallbackInfo { get; set; }

      public Action<TimerCallbackInfo> CallbackAction { get; set; }

      public DateTime Timestamp { get; set; }
   }
}
