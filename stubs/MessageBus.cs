// Stand-in for the outside message bus library: a service hears JSON lines on standard input
// and publishes JSON lines on standard output.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.MessageBus
{
   public class ManagedServiceBuilder
   {
      public ManagedServiceBuilder(string name)
      {
         Name = name;
      }

      internal string Name { get; }

      public bool NoConfigurationRequest { get; set; }
   }

   public class MessageHeader
   {
      public static string GetRoutingKey(string service, string message)
      {
         return service + "." + message;
      }
   }

   /// <summary>
   /// A message as it arrives: the typed message is read from Body.
   /// </summary>
   public class GenericMessage
   {
      internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

      public string MessageName { get; set; }

      public string ReplyTo { get; set; }

      public string CorrelationId { get; set; }

      public JsonElement Body { get; set; }

      internal T ToMessage<T>() where T : RoutedMessage
      {
         T message = Body.Deserialize<T>(JsonOptions);
         message.ReplyTo = ReplyTo;
         message.CorrelationId = CorrelationId;
         return message;
      }
   }

   public class RoutedMessage
   {
      [JsonIgnore]
      public string ReplyTo { get; set; }

      [JsonIgnore]
      public string CorrelationId { get; set; }

      [JsonIgnore]
      public string RoutingKey { get; set; }
   }

   public abstract class ManagedServiceBase : IDisposable
   {
      private readonly Dictionary<string, Action<GenericMessage>> _callbacks = new Dictionary<string, Action<GenericMessage>>();
      private readonly ManagedServiceBuilder _builder;
      private readonly ManualResetEvent _shutdownEvent;

      protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
      {
         _builder = builder;
         _shutdownEvent = shutdownEvent;
      }

      protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
      {
         _callbacks[messageType.Name] = callback;
      }

      protected void Initialize()
      {
         new Thread(ReadInput) { IsBackground = true }.Start();
         if (_builder.NoConfigurationRequest)
         {
            GoLive();
         }
      }

      protected virtual void GoLive()
      {
         Console.Error.WriteLine(_builder.Name + " is live");
      }

      protected void PublishGenericResponse(RoutedMessage request)
      {
         Publish(MessageHeader.GetRoutingKey(request.ReplyTo, "GenericResponseMessage"), "GenericResponseMessage", new { request.CorrelationId });
      }

      protected void PublishRoutedMessage(RoutedMessage message)
      {
         Publish(message.RoutingKey, message.GetType().Name, message);
      }

      private static void Publish(string routingKey, string messageName, object body)
      {
         Console.WriteLine(JsonSerializer.Serialize(new { RoutingKey = routingKey, MessageName = messageName, Body = body }, GenericMessage.JsonOptions));
      }

      private void ReadInput()
      {
         string line;
         while ((line = Console.ReadLine()) != null)
         {
            GenericMessage message = JsonSerializer.Deserialize<GenericMessage>(line, GenericMessage.JsonOptions);
            if (_callbacks.TryGetValue(message.MessageName, out Action<GenericMessage> callback))
            {
               callback(message);
            }
            else
            {
               TraceLogger.Error("No subscriber for " + message.MessageName + "; line skipped.");
            }
         }

         _shutdownEvent.Set();
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(bool disposing)
      {
      }
   }
}
