using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;

namespace NationalInstruments.Skyline.Timer
{
   public class TimerModule : IDisposable
   {
      /// <summary>
      /// Keyed by "ReplyTo_Token"; a null token is stored as "None", so a null token and the
      /// literal "None" share a slot.
      /// </summary>
      private readonly Dictionary<string, CallbackState> _callbackStates = new Dictionary<string, CallbackState>();
      private const double DefaultIntervalSeconds = 15;
      private System.Timers.Timer _timer;
      private int _timerSync;
      private bool _disposed;

      /// <summary>
      /// Adds timer callback to collection.  Also saves time of callback registration for reference.
      /// </summary>
      /// <param name="callbackInfo">Callback details</param>
      /// <param name="callbackAction">Delegate, class is presumed immutable and instance can be reused</param>
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
      public void RegisterCallback(TimerCallbackInfo callbackInfo, Action<TimerCallbackInfo> callbackAction)
      {
         lock (_callbackStates)
         {
            string dictKey = string.Format("{0}_{1}", callbackInfo.ReplyTo, callbackInfo.Token ?? "None");
            // Registering the same requester and token again replaces the old entry and restarts
            // its interval.
            _callbackStates[dictKey] = new CallbackState
                                       {
                                          CallbackInfo = callbackInfo,
                                          Timestamp = DateTime.Now,
                                          CallbackAction = callbackAction
                                       };
         }
      }

      /// <summary>
      /// Removes timer callback to collection.
      /// </summary>
      /// <param name="replyTo">Routing key of requesting component.</param>
      /// <param name="token">Unique identifier within requester component.</param>
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
      public void UnregisterCallback(string replyTo, string token)
      {
         lock (_callbackStates)
         {
            string dictKey = string.Format("{0}_{1}", replyTo, token ?? "None");
            _callbackStates.Remove(dictKey);
         }
      }

      /// <summary>
      /// Invokes all timer callbacks that are applicable.
      /// </summary>
      /// <remarks>
      /// Utilized thread safe method of checking whether timer callback is already in process.
      /// </remarks>
      private void CheckCallbacks()
      {
         // Timer events run on pool threads and can overlap; 0 means idle, 1 running, -1
         // disposing, so a tick that finds it busy is skipped.
         if (Interlocked.CompareExchange(ref _timerSync, 1, 0) != 0)
         {
            // Return early if another callback thread is currently executing
            return;
         }

         try
         {
            List<CallbackState> callbacks = new List<CallbackState>();
            lock (_callbackStates)
            {
               DateTime now = DateTime.Now;
               List<string> keysToRemove = new List<string>();
               foreach (KeyValuePair<string, CallbackState> callbackState in _callbackStates)
               {
                  // Checked only every fifteen seconds, so a callback can fire up to that much late;
                  // ElapsedMinutes of zero fires on the next tick.
                  if ((now - callbackState.Value.Timestamp).TotalMinutes >= callbackState.Value.CallbackInfo.ElapsedMinutes)
                  {
                     if (callbackState.Value.CallbackAction != null)
                     {
                        // An entry with no action is still rescheduled or removed as if it had fired.
                        callbacks.Add(callbackState.Value);
                     }

                     if (callbackState.Value.CallbackInfo.CallbackType == TimerCallbackType.Repeating)
                     {
                        // Resets from this tick, not from the due time, so lateness accumulates
                        // across repeats.
                        callbackState.Value.Timestamp = now;
                     }
                     else
                     {
                        // Removal is deferred because the dictionary cannot change while it is being
                        // enumerated.
                        keysToRemove.Add(callbackState.Key);
                     }
                  }
               }

               foreach (string key in keysToRemove)
               {
                  _callbackStates.Remove(key);
               }
            }

            // Callbacks run outside the lock so a slow or re-registering callback cannot block
            // registration or deadlock.
            foreach (CallbackState callback in callbacks)
            {
               callback.CallbackAction.Invoke(callback.CallbackInfo);
            }
         }
         finally
         {
            // Reset however the callbacks end, so a callback that throws does not stop later ticks.
            _timerSync = 0;
         }
      }

      /// <summary>
      /// Starts/enables at beginning of timer callback TimerModule.DefaultIntervalSeconds.
      /// </summary>
      public void Start()
      {
         _timer = new System.Timers.Timer(DefaultIntervalSeconds * 1000);
         _timer.Elapsed += (s, e) => CheckCallbacks();
         _timer.Start();
      }

      /// <summary>
      /// Boilerplate disposal method.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Boilerplate disposal method.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (disposing && !_disposed)
         {
            if (_timer != null)
            {
               _timer.Stop();

               // Waits for a running check to finish, then sets -1 so later ticks return early
               // before the timer is disposed.
               while (Interlocked.CompareExchange(ref _timerSync, -1, 0) != 0)
               {
                  Thread.Sleep(0);
               }

               _timer.Dispose();
            }

            _disposed = true;
         }
      }
   }
}
