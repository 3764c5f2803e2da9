/*
 * All three links are made for one Component and reach the device through the address built from
 * the first context, subsystem and server that the browsing lists give. The monitor's update
 * arrives on another thread, so an AutoResetEvent carries it back to Main, which waits for it at
 * most five seconds. The exit code is 2 for missing arguments, 1 for a failed read or any
 * exception, and 0 otherwise.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using AcopControl;

namespace AcopExample
{
   /// <summary>
   /// Browses the STARS addresses, writes the values given on the command line to Io:Bpm:0, reads
   /// them back, then monitors one more write.
   /// </summary>
   public class Program
   {
      public static int Main(String[] args)
      {
         if (args.Length == 0)
         {
            Console.WriteLine("usage: AcopExample value [value ...]");
            return 2;
         }
         Component control = new Component();
         try
         {
            Console.WriteLine("protocols:  " + String.Join(", ", AcopLink.GetProtocolList()));
            String[] contexts = AcopLink.GetContextList("STARS");
            String subsystem = AcopLink.GetSubSystemList("STARS", contexts[0])[0];
            String[] servers = AcopLink.GetServerList("STARS", contexts[0], subsystem);
            Console.WriteLine("contexts:   " + String.Join(", ", contexts));
            Console.WriteLine("servers:    " + String.Join(", ", servers));
            Console.WriteLine("devices:    " + String.Join(", ", AcopLink.GetDeviceList("STARS", contexts[0], subsystem, servers[0], null)));
            Console.WriteLine("properties: " + String.Join(", ", AcopLink.GetPropertyList("STARS", contexts[0], subsystem, servers[0], "Io:Bpm:0")));
            String address = AcopLink.GetConnectionAddress("STARS", contexts[0], subsystem, servers[0], "Io:Bpm:0");
            // Invariant culture makes "2.5" parse the same on every machine; an argument that does
            // not parse throws, and the catch below turns that into exit code 1.
            double[] values = args.Select(a => Double.Parse(a, CultureInfo.InvariantCulture)).ToArray();

            AcopLink writer = AcopLink.GetAcopLink("STARS", address, "SetValue", control);
            writer.Execute(null, values, 0);
            AcopLink reader = AcopLink.GetAcopLink("STARS", address, "GetValue @GetValue _ChangedValue", control);
            int status = reader.Execute(new double[values.Length], -1); // -1: all values
            Console.WriteLine("read " + address + ": " + Show(reader.GetOutputDataAsDouble()) + " (" + reader.GetStatusString() + ")");
            if (status != 0) return 1;

            AcopLink monitor = AcopLink.GetAcopLink("STARS", address, "@GetValue _ChangedValue", control);
            AutoResetEvent updated = new AutoResetEvent(false);
            monitor.acopUpdated += (sender, lnk) =>
            {
               Console.WriteLine("monitor " + address + ": " + Show(lnk.GetOutputDataAsDouble()));
               updated.Set();
            };
            monitor.Attach(new double[values.Length], null, -1, 1000, null);
            writer.Execute(null, values, 0);
            // A missing update is only reported, and the run still returns 0.
            if (!updated.WaitOne(5000)) Console.WriteLine("monitor: no update");
            monitor.Detach();
            return 0;
         }
         catch (Exception e)
         {
            Console.WriteLine("failed: " + e.Message);
            return 1;
         }
      } // public static int Main(String[] args)

      private static String Show(double[] values)
      {
         if (values == null) return "<none>";
         return String.Join(" ", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
      }
   } // public class Program
}
