// Stand-in for the outside message library's timer messages.
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages
{
   public enum TimerCallbackType
   {
      Single,
      Repeating
   }

   public class TimerCallbackInfo
   {
      public string ReplyTo { get; set; }

      public string Token { get; set; }

      public TimerCallbackType CallbackType { get; set; }

      public int ElapsedMinutes { get; set; }
   }

   public class TimerRegisterCallbackRoutedMessage : RoutedMessage
   {
      public string Token { get; set; }

      public TimerCallbackType CallbackType { get; set; }

      public int ElapsedMinutes { get; set; }

      public bool ReplyToOrigin { get; set; }

      public string Origin { get; set; }
   }

   public class TimerUnregisterCallbackRoutedMessage : RoutedMessage
   {
      public string Token { get; set; }

      public bool ReplyToOrigin { get; set; }

      public string Origin { get; set; }
   }

   public class TimerCallbackResponseRoutedMessage : RoutedMessage
   {
      public TimerCallbackResponseRoutedMessage(string token)
      {
         Token = token;
      }

      public string Token { get; }
   }

   public static class TimerMessageExtensions
   {
      public static TimerRegisterCallbackRoutedMessage ToTimerRegisterCallbackRoutedMessage(this GenericMessage message)
      {
         return message.ToMessage<TimerRegisterCallbackRoutedMessage>();
      }

      public static TimerUnregisterCallbackRoutedMessage ToTimerUnregisterCallbackRoutedMessage(this GenericMessage message)
      {
         return message.ToMessage<TimerUnregisterCallbackRoutedMessage>();
      }
   }
}
