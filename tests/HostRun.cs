/*
 * Starts the built host as its own process and talks to it in JSON lines: Send and Register write
 * to its standard input, while two async readers collect its standard output into Lines and its
 * standard error into Errors. Callback and Response build the exact output lines a test expects,
 * and Count and WaitFor look for them by whole-string comparison. End closes the input so that the
 * host's read loop ends, sets the shutdown event and lets Main dispose the service and return 0.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace TimerTests
{
   /// <summary>
   /// The built host started as a user starts it, with -tm: lines in on standard input, lines out
   /// read from standard output and standard error.
   /// </summary>
   public class HostRun : IDisposable
   {
      private readonly Process _process;

      public HostRun()
      {
         // Host.dll is resolved against the test's own output folder, so it must be copied there.
         // Main matches "-tm" against each export's Option metadata, so the host fails to start if
         // no service is exported with that option.
         ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", "Host.dll -tm")
         {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
         };
         _process = Process.Start(startInfo);
         // When a stream closes, Data arrives as null and is queued too; a null never equals an
         // expected line, so Count ignores it.
         _process.OutputDataReceived += (sender, e) => Lines.Enqueue(e.Data);
         _process.ErrorDataReceived += (sender, e) => Errors.Enqueue(e.Data);
         // No events are raised before these calls, and the handlers are attached first, so no
         // line is lost.
         _process.BeginOutputReadLine();
         _process.BeginErrorReadLine();
      }

      public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

      public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

      /// <summary>
      /// Callback("Alarms", "a") gives
      /// {"RoutingKey":"Alarms.TimerCallbackResponseRoutedMessage","MessageName":"TimerCallbackResponseRoutedMessage","Body":{"Token":"a"}}.
      /// It matches only if the host writes the same text, property order included.
      /// </summary>
      public static string Callback(string routedTo, string token)
      {
         return Line(routedTo, "TimerCallbackResponseRoutedMessage", new { Token = token });
      }

      /// <summary>
      /// This is the line PublishGenericResponse writes for a request with this ReplyTo and
      /// CorrelationId.
      /// </summary>
      public static string Response(string replyTo, string correlationId)
      {
         return Line(replyTo, "GenericResponseMessage", new { CorrelationId = correlationId });
      }

      private static string Line(string service, string messageName, object body)
      {
         return JsonSerializer.Serialize(new { RoutingKey = service + "." + messageName, MessageName = messageName, Body = body });
      }

      public void Send(string messageName, string replyTo, string correlationId, object body)
      {
         // The property names match GenericMessage's exactly, because the host deserializes
         // case-sensitively. Body stays a JsonElement until a subscriber turns it into its message
         // type.
         _process.StandardInput.WriteLine(JsonSerializer.Serialize(new { MessageName = messageName, ReplyTo = replyTo, CorrelationId = correlationId, Body = body }));
      }

      public void Register(string replyTo, string token, string callbackType, int elapsedMinutes, string correlationId)
      {
         // callbackType is a name such as "Repeating", which the host reads through its string
         // enum converter.
         Send("TimerRegisterCallbackRoutedMessage", replyTo, correlationId, new { Token = token, CallbackType = callbackType, ElapsedMinutes = elapsedMinutes });
      }

      public int Count(string line)
      {
         // Enumerating a ConcurrentQueue works on a snapshot, so lines that arrive meanwhile are
         // counted on the next call.
         return Lines.Count(l => l == line);
      }

      public bool WaitFor(string line, int count, int seconds)
      {
         // Recounts the whole queue on each spin and returns false if fewer than count copies have
         // arrived in time.
         return SpinWait.SpinUntil(() => Count(line) >= count, TimeSpan.FromSeconds(seconds));
      }

      /// <summary>
      /// Ends the input and returns the host's exit code, or -1 if it has not exited in 20 s.
      /// </summary>
      public int End()
      {
         _process.StandardInput.Close();
         return _process.WaitForExit(20000) ? _process.ExitCode : -1;
      }

      public void Dispose()
      {
         // Runs even if End was never reached, so a failing test does not leave the host running.
         _process.Kill();
         _process.Dispose();
      }
   }
}
