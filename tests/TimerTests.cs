/*
 * Tests the timer service in two ways: as a separate process through HostRun, and in process
 * through TimerModule. xUnit builds one SharedRun for the whole SharedRunTests class. It sends
 * every registration at once, and each test then waits for two "Clock" callbacks before counting
 * the other callbacks seen so far. Expected counts therefore assume callbacks fire in registration
 * order within a tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;
using NationalInstruments.Skyline.Timer;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 4)]

namespace TimerTests
{
   public class StartAndStopTest
   {
      [Fact]
      public void GoesLiveCallsBackOnATickAndExitsZeroAtEndOfInput()
      {
         using HostRun run = new HostRun();
         // A repeating job with zero minutes, so it is expected to call back on the first tick.
         run.Register("Alarms", "a", "Repeating", 0, "1");

         Assert.True(run.WaitFor(HostRun.Callback("Alarms", "a"), 1, 25));
         // The stub's GoLive writes the builder's name followed by " is live", so this shows the
         // service went live under the name "Timer".
         Assert.Contains("Timer is live", run.Errors);
         // Exit code 0 is expected only after the host returns from Main once its input is closed.
         Assert.Equal(0, run.End());
      }
   }

   /// <summary>
   /// One host run for the jobs and rules that share its first two ticks; "Clock" is registered
   /// last, so its callback closes each tick.
   /// </summary>
   public sealed class SharedRun : HostRun
   {
      public SharedRun()
      {
         Register("Alarms", "once", "Single", 0, "2");
         Register("Alarms", "again", "Repeating", 0, "3");
         // "gone" is unregistered before any tick, so it must never call back.
         Register("Alarms", "gone", "Repeating", 0, "4");
         Send("TimerUnregisterCallbackRoutedMessage", "Alarms", "5", new { Token = "gone" });
         // With ReplyToOrigin and an Origin, callbacks are expected to be routed to "Pager"
         // instead of the sender "Alarms".
         Send("TimerRegisterCallbackRoutedMessage", "Alarms", "6", new { Token = "origin", CallbackType = "Repeating", ElapsedMinutes = 0, ReplyToOrigin = true, Origin = "Pager" });
         Send("TimerRegisterCallbackRoutedMessage", "Alarms", "12", new { Token = "origin gone", CallbackType = "Repeating", ElapsedMinutes = 0, ReplyToOrigin = true, Origin = "Pager" });
         // The unregister names the same origin, so "origin gone" must not call back to "Pager"
         // either.
         Send("TimerUnregisterCallbackRoutedMessage", "Alarms", "13", new { Token = "origin gone", ReplyToOrigin = true, Origin = "Pager" });
         // ReplyToOrigin without an Origin: callbacks are expected to fall back to the sender, and
         // an error is expected on standard error.
         Send("TimerRegisterCallbackRoutedMessage", "Alarms", "7", new { Token = "no origin", CallbackType = "Repeating", ElapsedMinutes = 0, ReplyToOrigin = true });
         // One minute is expected to outlast the first two ticks, so "late" should not call back
         // yet.
         Register("Alarms", "late", "Repeating", 1, "8");
         Register("Alarms", "twice", "Repeating", 0, "9");
         // A second registration of the same token is expected to replace the first, giving one
         // callback per tick rather than two.
         Register("Alarms", "twice", "Repeating", 0, "10");
         Register("Clock", "tick", "Repeating", 0, "11");
      }

      public void WaitTwoTicks()
      {
         // Fails the test if two "Clock" callbacks do not arrive within 45 s.
         Assert.True(WaitFor(Callback("Clock", "tick"), 2, 45));
      }

      /// <summary>
      /// Asserts that the response came at once: before the first tick.
      /// </summary>
      public void AssertRespondedAtOnce(string correlationId)
      {
         List<string> lines = Lines.ToList();
         // Both indexes come from one snapshot. A missing response gives -1 and fails the lower
         // bound. With no tick, the upper bound is -1, so no index passes.
         Assert.InRange(lines.IndexOf(Response("Alarms", correlationId)), 0, lines.IndexOf(Callback("Clock", "tick")));
      }
   }

   public class SharedRunTests : IClassFixture<SharedRun>
   {
      private readonly SharedRun _shared;

      public SharedRunTests(SharedRun shared)
      {
         _shared = shared;
         // xUnit makes a new test-class instance for each test, so this runs every time. It
         // returns at once after the first test, because the two ticks are already in Lines.
         _shared.WaitTwoTicks();
      }

      [Fact]
      public void OneShotCallsBackOnceOnTheNextTick()
      {
         _shared.AssertRespondedAtOnce("2");
         // Over at least two ticks, a Single job must still call back exactly once.
         Assert.Equal(1, _shared.Count(HostRun.Callback("Alarms", "once")));
      }

      [Fact]
      public void RepeatingCallsBackOnEveryTick()
      {
         _shared.AssertRespondedAtOnce("3");
         Assert.Equal(2, _shared.Count(HostRun.Callback("Alarms", "again")));
      }

      [Fact]
      public void UnregisteredCallsBackNoMore()
      {
         _shared.AssertRespondedAtOnce("5");
         Assert.Equal(0, _shared.Count(HostRun.Callback("Alarms", "gone")));
         // This shows that an unregister naming the origin removes the origin-routed job.
         Assert.Equal(0, _shared.Count(HostRun.Callback("Pager", "origin gone")));
      }

      [Fact]
      public void ReplyToOriginRoutesToOriginOrElseLogsAndRoutesToSender()
      {
         Assert.Equal(2, _shared.Count(HostRun.Callback("Pager", "origin")));
         // The fallback sends "no origin" callbacks to "Alarms" on both ticks.
         Assert.Equal(2, _shared.Count(HostRun.Callback("Alarms", "no origin")));
         Assert.Contains("Received register callback message with no origin. Timer callback messages may be routed incorrectly.", _shared.Errors);
      }

      [Fact]
      public void OneMinuteWaitsPastTheFirstTicksAndReRegisteringReplaces()
      {
         Assert.Equal(0, _shared.Count(HostRun.Callback("Alarms", "late")));
         // Two callbacks over two ticks means the duplicate token fired once per tick.
         Assert.Equal(2, _shared.Count(HostRun.Callback("Alarms", "twice")));
      }
   }

   public class TimerModuleTest
   {
      [Fact]
      public async Task ThrowingCallbackStopsNeitherLaterTicksNorDispose()
      {
         int count = 0;
         TimerModule timerModule = new TimerModule();
         // ElapsedMinutes is left at 0, so the job fires from the first tick.
         timerModule.RegisterCallback(
            new TimerCallbackInfo { ReplyTo = "Alarms", Token = "count", CallbackType = TimerCallbackType.Repeating },
            info => Interlocked.Increment(ref count));
         timerModule.RegisterCallback(
            new TimerCallbackInfo { ReplyTo = "Alarms", Token = "throw", CallbackType = TimerCallbackType.Repeating },
            info => throw new InvalidOperationException());
         timerModule.Start();

         // The counting callback reaching two shows a tick is not stopped when another callback
         // throws. Volatile.Read makes the other thread's increments visible.
         Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref count) >= 2, TimeSpan.FromSeconds(40)));
         // Dispose runs on a pool thread with a 40 s limit, so a Dispose that hangs fails the test
         // with a TimeoutException instead of stalling the run.
         await Task.Run(timerModule.Dispose).WaitAsync(TimeSpan.FromSeconds(40));
      }
   }
}
