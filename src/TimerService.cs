/*
 * Runs the timer as a message-bus service. Register and unregister messages add or remove entries
 * in a TimerModule, keyed by reply target and token. When an entry's minutes have elapsed, the
 * module calls ForwardCallback on its timer thread. ForwardCallback publishes a callback response
 * carrying the token to that reply target. Entries can be registered before GoLive, but none fires
 * until GoLive starts the module's timer.
 */
using System.ComponentModel.Composition;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.Timer
{
   [Export(typeof(ManagedServiceBase))]
   [ExportMetadata("ServiceName", "Timer")]
   [ExportMetadata("Option", "-tm")]
   public class TimerService : ManagedServiceBase
   {
      const string Name = "Timer";
      private readonly TimerModule _timerModule;
      private bool _disposed;

      private static ManagedServiceBuilder GetServiceBuilder()
      {
         ManagedServiceBuilder serviceBuilder = new ManagedServiceBuilder(Name);
         serviceBuilder.NoConfigurationRequest = true;

         return serviceBuilder;
      }

      [ImportingConstructor]
      public TimerService([Import] ManualResetEvent shutdownEvent)
         : base(GetServiceBuilder(), shutdownEvent)
      {
         RegisterWorkSubscriberCallback(
            typeof(TimerRegisterCallbackRoutedMessage),
            ReceiveRegisterCallbackRoutedMessage);
         RegisterWorkSubscriberCallback(
            typeof(TimerUnregisterCallbackRoutedMessage),
            ReceiveUnregisterCallbackRoutedMessage);

         _timerModule = new TimerModule();

         Initialize();
      }

      private void ReceiveRegisterCallbackRoutedMessage(GenericMessage message)
      {
         TimerRegisterCallbackRoutedMessage msg = message.ToTimerRegisterCallbackRoutedMessage();
         string replyTo = message.ReplyTo;
         // With ReplyToOrigin, callbacks go to the message's Origin instead of the sender. An
         // empty Origin is logged and the sender is kept, which matches the key the unregister
         // handler builds.
         if (msg.ReplyToOrigin)
         {
            if (string.IsNullOrEmpty(msg.Origin))
            {
               TraceLogger.Error("Received register callback message with no origin. Timer callback messages may be routed incorrectly.");
            }
            else
            {
               replyTo = msg.Origin;
            }
         }
         // Registering the same reply target and token again replaces the earlier entry and
         // restarts its countdown.
         _timerModule.RegisterCallback(
            new TimerCallbackInfo
            {
               ReplyTo = replyTo,
               Token = msg.Token,
               CallbackType = msg.CallbackType,
               ElapsedMinutes = msg.ElapsedMinutes,
            },
            ForwardCallback);
         PublishGenericResponse(msg);
      }

      private void ForwardCallback(TimerCallbackInfo info)
      {
         TimerCallbackResponseRoutedMessage msg
            = new TimerCallbackResponseRoutedMessage(info.Token);
         // The routing key is built from the stored reply target, so the response reaches
         // whichever component registration chose.
         msg.RoutingKey = MessageHeader.GetRoutingKey(info.ReplyTo, "TimerCallbackResponseRoutedMessage");

         PublishRoutedMessage(msg);
      }

      private void ReceiveUnregisterCallbackRoutedMessage(GenericMessage message)
      {
         TimerUnregisterCallbackRoutedMessage msg = message.ToTimerUnregisterCallbackRoutedMessage();
         // Removes the entry under the key that registration used: Origin with ReplyToOrigin, else
         // the sender.
         string replyTo = msg.ReplyToOrigin && !string.IsNullOrEmpty(msg.Origin) ? msg.Origin : message.ReplyTo;
         _timerModule.UnregisterCallback(replyTo, msg.Token);
         PublishGenericResponse(msg);
      }

      protected override void GoLive()
      {
         base.GoLive();
         // Starting the module after base.GoLive means callbacks begin firing only once the
         // service is live.
         _timerModule.Start();
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing && !_disposed)
         {
            // Disposing the module first stops its timer and waits for any running check, so no
            // callback is forwarded once the base service is disposed.
            _timerModule.Dispose();
            _disposed = true;
         }

         base.Dispose(disposing);
      }
   }
}
