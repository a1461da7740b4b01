// Stand-in for the outside logger: writes to standard error.
using System;

namespace NationalInstruments.Skyline.SkylineUtilities
{
   public static class TraceLogger
   {
      public static void Error(string message)
      {
         Console.Error.WriteLine(message);
      }
   }
}
