// A plain stand-in for a STARS server, for runs and tests of the STARS plug-in: it is not the real
// server. It listens on 127.0.0.1, takes each client's node name from its first line and plays the
// devices: "Get<Name>" answers "@Get<Name> <values>", "Set<Name> <values>" stores them, answers
// "@Set<Name> <values>" and sends "_Changed<Name> <values>" to the clients that asked for the
// device's events with "System flgon <device>" ("System flgoff <device>" ends that). A Get before
// any Set, or any other command, answers "@<command> Er: <reason>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace STARS
{
   public class StarsServer
   {
      private class Client
      {
         public String node;
         public StreamWriter writer;
         public HashSet<String> events = new HashSet<String>(); // devices whose events it asked for
      }

      private TcpListener listener;
      private List<Client> clients = new List<Client>();
      private Dictionary<String, String> values = new Dictionary<String, String>(); // "<device> <Name>" -> values

      public StarsServer(int port)
      {
         listener = new TcpListener(IPAddress.Loopback, port);
      }

      /// <summary>
      /// The port it listens on, also when it was started on port 0.
      /// </summary>
      public int GetPort()
      {
         return ((IPEndPoint)listener.LocalEndpoint).Port;
      }

      public void Start()
      {
         listener.Start();
         Thread thread = new Thread(() =>
         {
            try
            {
               while (true)
               {
                  TcpClient tcp = listener.AcceptTcpClient();
                  Thread serve = new Thread(() => Serve(tcp));
                  serve.IsBackground = true;
                  serve.Start();
               }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
         });
         thread.IsBackground = true;
         thread.Start();
      } // public void Start()

      public void Stop()
      {
         listener.Stop();
      }

      private void Serve(TcpClient tcp)
      {
         Client client = new Client();
         try
         {
            using (tcp)
            {
               StreamReader reader = new StreamReader(tcp.GetStream());
               client.writer = new StreamWriter(tcp.GetStream());
               client.writer.AutoFlush = true;
               client.node = reader.ReadLine();
               lock (clients) clients.Add(client);
               String line;
               while ((line = reader.ReadLine()) != null)
                  Handle(client, line);
            }
         }
         catch (IOException) { }
         lock (clients) clients.Remove(client);
      } // private void Serve(TcpClient tcp)

      /// <summary>
      /// Handles one "<to> <command> [parameters]" line of a client.
      /// </summary>
      private void Handle(Client client, String line)
      {
         String[] parts = line.Trim().Split(new Char[] { ' ' }, 3);
         if (parts.Length < 2) return;
         String to = parts[0], command = parts[1], parameters = parts.Length > 2 ? parts[2].Trim() : "";
         if (to == "System" && (command == "flgon" || command == "flgoff"))
         {
            lock (client.events)
            {
               if (command == "flgon") client.events.Add(parameters);
               else client.events.Remove(parameters);
            }
            return;
         }
         String stored;
         if (command.StartsWith("Get"))
         {
            lock (values)
            {
               if (!values.TryGetValue(to + " " + command.Substring(3), out stored))
                  stored = "Er: " + command.Substring(3) + " of " + to + " is not set";
            }
            Send(client, to, "@" + command + " " + stored);
         }
         else if (command.StartsWith("Set"))
         {
            lock (values) values[to + " " + command.Substring(3)] = parameters;
            Send(client, to, "@" + command + " " + parameters);
            lock (clients)
               foreach (Client other in clients)
                  lock (other.events)
                     if (other.events.Contains(to)) Send(other, to, "_Changed" + command.Substring(3) + " " + parameters);
         }
         else
            Send(client, to, "@" + command + " Er: unknown command " + command);
      } // private void Handle(Client client, String line)

      private void Send(Client client, String from, String message)
      {
         try
         {
            lock (client.writer) client.writer.WriteLine(from + ">" + client.node + " " + message);
         }
         catch (IOException) { }
         catch (ObjectDisposedException) { }
      } // private void Send(Client client, String from, String message)

      public static void Main(String[] args)
      {
         StarsServer server = new StarsServer(args.Length > 0 ? int.Parse(args[0]) : 6057);
         server.Start();
         Console.WriteLine("STARS stand-in server listening on 127.0.0.1:" + server.GetPort());
         Thread.Sleep(Timeout.Infinite);
      } // public static void Main(String[] args)
   } // public class StarsServer
} // namespace STARS
