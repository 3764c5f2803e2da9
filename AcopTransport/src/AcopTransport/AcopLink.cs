/*
 * Wraps one protocol plug-in per link behind the AcopConnection interface. The first construction
 * in a process reads the settings file beside the assembly, updates the factory's default protocol
 * and interval, and loads each listed plug-in assembly into a shared list of protocol, type name
 * and assembly. Each link then builds its own plug-in instance from that list for its protocol and
 * hands itself to it. GetConnection stores protocol, address and property, passes them to the
 * plug-in and registers the link in AcopLinkFactory under a key. Attach, Detach and the data calls
 * then go to that plug-in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using AcopControl;

namespace AcopTransport
{
   /// <summary>
   /// The transport link behind each AcopControl.AcopLink. It loads the protocol plug-ins listed in
   /// its settings file once, makes its own plug-in instance for its protocol and passes every call
   /// on to it.
   /// </summary>
   public class AcopLink : AcopConnection
   {
      /// <summary>
      /// Read from the folder that holds this assembly.
      /// </summary>
      public const String SettingsFile = "AcopTransport.ini";
      /// <summary>
      /// Shared by every link. MakePlug reads only the protocol name, type name and assembly from
      /// an entry; each link makes its own plug-in object from them.
      /// </summary>
      private static List<AcopTransportPlug> plugs = null; // one loaded plug-in per protocol
      /// <summary>
      /// Read from the settings file and false when the key is missing. GetAddrBrowsing returns the
      /// same value for every link.
      /// </summary>
      private static bool addrBrowsing = false;

      private AcopTransportPlug plug = null; // this link's own plug-in instance
      private String protocol = null, address = null, property = null, key = null;
      private int flags = 0;
      private object dout = null; // data delivered by the plug-in
      private AcopLinkCallback cb = null;
      private AcopControl.AcopLink acopControlLink = null;
      /// <summary>
      /// Stays true until Attach or MonitorTrace gets a non-negative id back from the plug-in.
      /// </summary>
      private bool detached = true;

      public AcopLink()
      {
         // Plug-ins must be loaded first, because LoadPlugins may change the factory's default
         // protocol and MakePlug walks the loaded list. If no plug-in serves the default protocol,
         // plug stays null and later plug-in calls throw.
         LoadPlugins();
         SetProtocol(AcopLinkFactory.GetDefaultProtocol());
      } // public AcopLink()

      /// <summary>
      /// Reads the settings file and loads each plug-in assembly of its [Plugins] section, once per
      /// process.
      /// </summary>
      private static void LoadPlugins()
      {
         // Locking on the type keeps two links built at once from loading the plug-ins twice. The
         // null check inside the lock makes every later call return at once.
         lock (typeof(AcopLink))
         {
            if (plugs != null) return;
            // CodeBase is a URI, so LocalPath turns it into a file path. Its folder holds both the
            // settings file and the plug-in assemblies.
            String dir = Path.GetDirectoryName(new Uri(typeof(AcopLink).Assembly.CodeBase).LocalPath);
            IniReader ini = new IniReader(Path.Combine(dir, SettingsFile));
            // Each setting falls back to the factory's current value, so a missing key leaves that
            // default as it was. int.Parse and bool.Parse throw on a value that is present but is
            // not a number or a boolean.
            AcopLinkFactory.SetDefaultProtocol(ini.GetValue("DefaultProtocol", "Transport", AcopLinkFactory.GetDefaultProtocol()));
            AcopLinkFactory.SetDefaultInterval(int.Parse(ini.GetValue("DefaultInterval", "Transport", AcopLinkFactory.GetDefaultInterval().ToString())));
            addrBrowsing = bool.Parse(ini.GetValue("AddrBrowsing", "Transport", "false"));
            List<AcopTransportPlug> loaded = new List<AcopTransportPlug>();
            // The keys of the [Plugins] section are the assembly file names, taken relative to the
            // same folder.
            foreach (String file in ini.GetKeys("Plugins"))
            {
               Assembly asm = Assembly.LoadFrom(Path.Combine(dir, file));
               // The first concrete type implementing AcopPlugin is taken. First throws when the
               // assembly has none, and loading stops there.
               Type type = asm.GetTypes().First(t => typeof(AcopPlugin).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);
               // This instance is only asked which protocol it serves and is then dropped.
               AcopPlugin instance = (AcopPlugin)Activator.CreateInstance(type);
               loaded.Add(new AcopTransportPlug(instance.GetConnectionProtocol(), type.FullName, asm));
            }
            // Assigned only after every plug-in has loaded. A throw above leaves plugs null, so
            // the next construction tries the whole load again.
            plugs = loaded;
         }
      } // private static void LoadPlugins()

      /// <summary>
      /// A new plug-in instance for this link, or null when no plug-in serves the protocol.
      /// </summary>
      private AcopTransportPlug MakePlug(String prot)
      {
         foreach (AcopTransportPlug p in plugs)
         {
            // When two plug-ins name the same protocol, the first entry in list order wins.
            if (p.PlugProtocolName != prot) continue;
            AcopTransportPlug instance = new AcopTransportPlug(p);
            // Each link gets a fresh plug-in object, created by type name, so plug-in state
            // belongs to one link. The plug-in is told which link owns it.
            instance.AcopPlug = (AcopPlugin)instance.PlugAssembly.CreateInstance(instance.PlugName);
            instance.AcopPlug.SetAcopLink(this);
            return instance;
         }
         return null;
      } // private AcopTransportPlug MakePlug(String prot)

      /// <summary>
      /// This link's plug-in when it serves the protocol, else a new instance for it.
      /// </summary>
      private AcopPlugin GetPlugin(String prot)
      {
         // A protocol other than this link's gets a new plug-in instance on every call. That
         // instance is not kept, so any state set on it is lost once the call returns.
         AcopTransportPlug p = (plug != null && plug.PlugProtocolName == prot) ? plug : MakePlug(prot);
         if (p == null) throw new Exception("no plug-in found for protocol '" + prot + "'");
         return p.AcopPlug;
      } // private AcopPlugin GetPlugin(String prot)

      private AcopPlugin GetPlugin()
      {
         return GetPlugin(protocol);
      }

      ///////////////////////////////////////////////////////////// protocol and settings //////////////////////////////////////////////////////////////

      public String GetProtocol()
      {
         return protocol;
      }

      /// <summary>
      /// Keeps the plug-in instance while the protocol stays the same.
      /// </summary>
      public void SetProtocol(String value)
      {
         // If no plug-in serves the value, plug becomes null while protocol still changes, and
         // every later GetPlugin() throws.
         if (plug == null || plug.PlugProtocolName != value) plug = MakePlug(value);
         protocol = value;
      }

      public String GetConnectionProtocol()
      {
         return protocol;
      }

      public int GetConnectionInterval()
      {
         // Not per link: every link reports the factory's default interval.
         return AcopLinkFactory.GetDefaultInterval();
      }

      public bool GetAddrBrowsing()
      {
         return addrBrowsing;
      }

      public String[] GetProtocolList()
      {
         return plugs.Select(p => p.PlugProtocolName).ToArray();
      }

      ///////////////////////////////////////////////////////////// address browsing //////////////////////////////////////////////////////////////

      public String[] GetContextList(String protocol)
      {
         // Browsing calls use this link's plug-in only when their protocol matches its own. They
         // never change the link's protocol.
         return GetPlugin(protocol).GetContextList();
      }

      public String[] GetSubSystemList(String protocol, String context)
      {
         return GetPlugin(protocol).GetSubSystemList(context);
      }

      public String[] GetServerList(String protocol, String context, String subsystem)
      {
         return GetPlugin(protocol).GetServerList(context, subsystem);
      }

      public String[] GetDeviceList(String protocol, String context, String subsystem, String server, String property)
      {
         return GetPlugin(protocol).GetDeviceList(context, subsystem, server, property);
      }

      public String[] GetPropertyList(String protocol, String context, String subsystem, String server, String device)
      {
         return GetPlugin(protocol).GetPropertyList(context, subsystem, server, device);
      }

      public String[] GetBrowsingHierarchy(String protocol)
      {
         return GetPlugin(protocol).GetBrowsingHierarchy();
      }

      public String GetDefaultContext(String protocol)
      {
         return GetPlugin(protocol).GetDefaultContext();
      }

      public String GetDefaultServer(String protocol)
      {
         return GetPlugin(protocol).GetDefaultServer();
      }

      public String GetDefaultDevice(String protocol)
      {
         return GetPlugin(protocol).GetDefaultDevice();
      }

      public String GetDefaultProperty(String protocol)
      {
         return GetPlugin(protocol).GetDefaultProperty();
      }

      public IDictionary<String, int> GetFlagsList(String protocol)
      {
         return GetPlugin(protocol).GetFlagsList();
      }

      public bool HasPropertyQueryPrecedence(String protocol, String context, String subsystem, String server)
      {
         return GetPlugin(protocol).HasPropertyQueryPrecedence(context, subsystem, server);
      }

      public bool HasDeviceQueryPrecedence(String protocol, String context, String subsystem, String server)
      {
         return GetPlugin(protocol).HasDeviceQueryPrecedence(context, subsystem, server);
      }

      public String GetConnectionAddress(String protocol, String context, String subsystem, String server, String device)
      {
         return GetPlugin(protocol).GetConnectionAddress(context, subsystem, server, device);
      }

      public String GetConnectionHostAddress(String protocol, String address, String property)
      {
         return GetPlugin(protocol).GetConnectionHostAddress(address, property);
      }

      public DisplaySettings GetDisplaySettings(String protocol, String address, String property)
      {
         return GetPlugin(protocol).GetDisplaySettings(address, property);
      }

      public Object GetDataObjectFromString(String protocol, Type type, String data)
      {
         return GetPlugin(protocol).GetDataObjectFromString(type, data);
      }

      public Object GetDataObjectFromStringArray(String protocol, Type type, String[] data)
      {
         return GetPlugin(protocol).GetDataObjectFromStringArray(type, data);
      }

      public void FillDataObjectFromString(String protocol, Object dataObject, String dataString)
      {
         GetPlugin(protocol).FillDataObjectFromString(dataObject, dataString);
      }

      ///////////////////////////////////////////////////////////// connection //////////////////////////////////////////////////////////////

      /// <summary>
      /// The key of a connection: the control's hash code, then protocol, address and property. The
      /// data objects and flags take no part, so a link keeps its key from call to call. Null when
      /// there is no address.
      /// </summary>
      public static String MakeConnectionKey(String protocol, String address, String property, Object dataOut, Object dataIn, int flags, Object acop)
      {
         // For example, a control with hash code 42, protocol "P", address "/ctx/dev" and property
         // "X" gives "42//P/ctx/dev[X]". Without a control the key starts with "//".
         if (address == null || address.Length == 0) return null;
         return (acop == null ? "" : acop.GetHashCode().ToString()) + "//" + protocol + address + "[" + property + "]";
      } // public static String MakeConnectionKey(...)

      public void GetConnection(String protocol, String address, String property, Object dataOut, Object dataIn, int flags, Object acop)
      {
         // This overload passes -1 for both offset and length; the plug-in decides what -1 means.
         GetConnection(protocol, address, property, dataOut, -1, -1, dataIn, flags, acop);
      }

      public void GetConnection(String protocol, String address, String property, Object dataOut, int offset, int length, Object dataIn, int flags, Object acop)
      {
         // The protocol is set first so that GetPlugin() below reaches the plug-in for this
         // protocol, which may be a new instance.
         SetProtocol(protocol);
         this.address = address;
         this.property = property;
         this.flags = flags;
         GetPlugin().SetConnectionParameters(address, property, dataOut, offset, length, dataIn, flags, acop);
         // The key is made only after the plug-in accepts the parameters. If that call throws, the
         // previous key and registration stay as they were.
         key = MakeConnectionKey(protocol, address, property, dataOut, dataIn, flags, acop);
         // With an empty address there is no key, so the link is not added to the factory and
         // IsInitialized reports false.
         if (key != null) AcopLinkFactory.AddAcopLink(key, this);
      } // public void GetConnection(...)

      public String GetAddress()
      {
         return address;
      }

      public String GetProperty()
      {
         return property;
      }

      public int GetFlags()
      {
         return flags;
      }

      public void SetFlags(int value)
      {
         flags = value;
      }

      public String GetConnectionKey()
      {
         return key;
      }

      public void SetAcopControlLink(AcopControl.AcopLink lnk)
      {
         acopControlLink = lnk;
      }

      public AcopLinkCallback GetAcopLinkCallback()
      {
         return cb;
      }

      public bool IsInitialized()
      {
         // True only after GetConnection has run with a non-empty address.
         return key != null;
      }

      public bool IsDetached()
      {
         return detached;
      }

      public override String ToString()
      {
         return IsInitialized() ? key : "unitialized";
      }

      ///////////////////////////////////////////////////////////// links //////////////////////////////////////////////////////////////

      public int Execute(int flags, int timeout)
      {
         return GetPlugin().Execute(flags, timeout);
      }

      /// <summary>
      /// Keeps the callback before the plug-in attaches, so that the plug-in already finds it.
      /// </summary>
      public int Attach(int flags, int interval, Object reference, AcopLinkCallback callback)
      {
         cb = callback;
         int id = GetPlugin().Attach(flags, interval, reference, callback);
         // A negative id counts as failure and leaves the link detached.
         detached = (id < 0);
         return id;
      } // public int Attach(int flags, int interval, Object reference, AcopLinkCallback callback)

      public int MonitorTrace(bool scheduled, int interval, AcopLinkCallback callback)
      {
         // Unlike Attach, this does not store the callback, so GetAcopLinkCallback still returns
         // whatever Attach stored.
         int id = GetPlugin().MonitorTrace(scheduled, interval, callback);
         detached = (id < 0);
         return id;
      } // public int MonitorTrace(bool scheduled, int interval, AcopLinkCallback callback)

      public void StopMonitorTrace()
      {
         GetPlugin().StopMonitorTrace();
      }

      /// <summary>
      /// Drops the callback and leaves the link factory, then detaches the plug-in.
      /// </summary>
      public int Detach()
      {
         cb = null;
         // The flag is set before the plug-in answers, so the link counts as detached whatever the
         // plug-in's Detach returns.
         detached = true;
         AcopLinkFactory.removeAcopLink(key);
         return GetPlugin().Detach();
      } // public int Detach()

      public int GetHistoryPoints(Double[][] data, ref int length, Double startTime, Double stopTime, int flags, int timeout)
      {
         // length is passed by reference, so the plug-in may change the caller's value.
         return GetPlugin().GetHistoryPoints(data, ref length, startTime, stopTime, flags, timeout);
      }

      public int GetImage(ref Bitmap bt, ref String header)
      {
         return GetPlugin().GetImage(ref bt, ref header);
      }

      public int GetTraceData(ref AcopTrace tData)
      {
         return GetPlugin().GetTraceData(ref tData);
      }

      public int LockAccess(String address)
      {
         // Lock and unlock take their own address, which need not be the link's connected address.
         return GetPlugin().LockAccess(address);
      }

      public int UnlockAccess(String address)
      {
         return GetPlugin().UnlockAccess(address);
      }

      ///////////////////////////////////////////////////////////// status and data //////////////////////////////////////////////////////////////

      public int GetLinkStatus()
      {
         // Status, data and history calls all go to the plug-in of the current protocol. They
         // throw when that protocol has no plug-in.
         return GetPlugin().GetLinkStatus();
      }

      public String GetLinkStatusString()
      {
         return GetPlugin().GetLinkStatusString();
      }

      public bool HasLinkStatusChanged()
      {
         return GetPlugin().HasLinkStatusChanged();
      }

      public void SetLinkStatus(int value)
      {
         GetPlugin().SetLinkStatus(value);
      }

      public void SetLinkStatusString(String value)
      {
         GetPlugin().SetLinkStatusString(value);
      }

      public void SetOutputDataObject(Object value)
      {
         // Stored on the link only; the plug-in is not told. The overloads below ask the plug-in
         // instead of returning this field.
         dout = value;
      }

      public Object GetOutputDataObject()
      {
         return dout;
      }

      public Object GetOutputDataObject(String address, String property)
      {
         return GetPlugin().GetOutputDataObject(address, property);
      }

      public Object GetOutputDataObject(String address, String property, Object reference, int capacity)
      {
         return GetPlugin().GetOutputDataObject(address, property, reference, capacity);
      }

      public String[] GetDataAsString()
      {
         // These read what the plug-in currently holds; the link keeps no copy of the data.
         return GetPlugin().GetDataAsString();
      }

      public Double[] GetDataAsNumber()
      {
         return GetPlugin().GetDataAsNumber();
      }

      public int[] GetDataAsInteger()
      {
         return GetPlugin().GetDataAsInteger();
      }

      public Double[] GetXAxis()
      {
         return GetPlugin().GetXAxis();
      }

      public Double[] GetYAxis()
      {
         return GetPlugin().GetYAxis();
      }

      public String[] GetChannelNames()
      {
         return GetPlugin().GetChannelNames();
      }

      public int GetLinkCompletionSize()
      {
         return GetPlugin().GetLinkCompletionSize();
      }

      public Double GetLinkTimestamp()
      {
         return GetPlugin().GetLinkTimestamp();
      }

      public int GetLinkTag()
      {
         return GetPlugin().GetLinkTag();
      }
   } // public class AcopLink
} // namespace AcopTransport
