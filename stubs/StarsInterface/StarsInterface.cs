// A small replacement for the STARS client library, written for this project from what the STARS
// plug-in calls: it is not the real library. It speaks one message a line over TCP: the first
// line is the node name, then "<to> <command> [parameters]" goes out and
// "<from>><to> <command> [parameters]" comes in, handed to the handler by a reader thread.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace STARS
{
   public delegate void StarsCbHandler(Object sender, StarsCbArgs ev);

   /// <summary>
   /// One received message.
   /// </summary>
   public class StarsCbArgs : EventArgs
   {
      public String from;
      public String command;
      public String parameters;
   } // public class StarsCbArgs

   public class StarsException : Exception
   {
      public StarsException(String message) : base(message)
      {
      }
   } // public class StarsException

   public class StarsInterface
   {
      public String svrHost;
      private String nodeName, keyFile;
      private int port;
      private TcpClient client = null;
      private StreamReader reader = null;
      private StreamWriter writer = null;

      public StarsInterface(String nodeName, String svrHost, String keyFile, int port)
      {
         this.nodeName = nodeName;
         this.svrHost = svrHost;
         this.keyFile = keyFile;
         this.port = port;
      }

      /// <summary>
      /// Connects and introduces this node. A missing key file or a refused connection is a
      /// StarsException.
      /// </summary>
      public void Connect()
      {
         if (!File.Exists(keyFile)) throw new StarsException("key file " + keyFile + " not found");
         try
         {
            client = new TcpClient(svrHost, port);
         }
         catch (SocketException e)
         {
            throw new StarsException("cannot connect to " + svrHost + ":" + port + ": " + e.Message);
         }
         NetworkStream stream = client.GetStream();
         reader = new StreamReader(stream);
         writer = new StreamWriter(stream);
         writer.AutoFlush = true;
         Send(nodeName);
      } // public void Connect()

      /// <summary>
      /// Starts the reader thread, which ends quietly when the connection closes.
      /// </summary>
      public void StartCbHandler(StarsCbHandler handler)
      {
         Thread thread = new Thread(() =>
         {
            try
            {
               String line;
               while ((line = reader.ReadLine()) != null)
               {
                  // "<from>><to> <command> [parameters]"
                  String[] parts = line.Split(new Char[] { ' ' }, 3);
                  if (parts.Length < 2) continue;
                  StarsCbArgs ev = new StarsCbArgs();
                  ev.from = parts[0].Split('>')[0];
                  ev.command = parts[1];
                  ev.parameters = parts.Length > 2 ? parts[2] : "";
                  handler(this, ev);
               }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
         });
         thread.IsBackground = true;
         thread.Start();
      } // public void StartCbHandler(StarsCbHandler handler)

      public void Send(String message)
      {
         if (writer == null) throw new StarsException("not connected to " + svrHost + ":" + port);
         lock (writer)
         {
            writer.WriteLine(message);
         }
      } // public void Send(String message)

      public void Disconnect()
      {
         if (client != null) client.Close();
         writer = null;
      } // public void Disconnect()
   } // public class StarsInterface
} // namespace STARS
