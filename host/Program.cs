// A short service host: composes the service whose Option is the first argument, waits for the
// shutdown event, then disposes the service.
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;

namespace ServiceHost
{
   public static class Program
   {
      public static int Main(string[] args)
      {
         ManualResetEvent shutdownEvent = new ManualResetEvent(false);
         CompositionContainer container = new CompositionContainer(new AssemblyCatalog(typeof(ManagedServiceBase).Assembly));
         container.ComposeExportedValue(shutdownEvent);
         ManagedServiceBase service = container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
            .First(export => (string)export.Metadata["Option"] == args[0]).Value;
         shutdownEvent.WaitOne();
         service.Dispose();
         return 0;
      }
   }
}
