/*
 * Connects an Acop.net plugin interface to STARS servers through StarsInterface connections. Each
 * instance holds one address and property pair, set by SetConnectionParameters. Attach (for
 * events) or Execute (for a single command) then gets a shared StarsLink from a static table and
 * counts itself as a user, so removeStarsLink closes the connection when the last user leaves.
 * Replies arrive on the StarsLink callback handler. It parses them into arrays, gives each
 * matching transport link its data, status and callback, and releases the semaphore that a reading
 * Execute waits on. A static list, locked on use and capped at 1000 entries, logs activity for
 * GetTransportMessages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AcopTransport;
using AcopControl;
using STARS;
using System.IO;
using System.Collections;
using System.Threading;

namespace StarsAcopPlugin
{
    /// <summary>
    /// One instance serves one address and property. Attach, Execute, Detach and the data getters
    /// all work from the addr and prop fields and the transport link set through SetAcopLink.
    /// </summary>
    public class AcopLink : AcopPlugin
    {
        private String protocolName             = "STARS";
        private String pluginInformation        = "STARS Plugin for Acop.net. StarsInterface by J. Doe";
        internal String stsString               = "";                               // keeps status string

        /// <summary>
        /// The transport-side link this plugin serves, set by SetAcopLink. Its connection key
        /// identifies it in the StarsLink link table and in AcopLinkFactory, so it has to be set
        /// before Attach, Execute or any data read.
        /// </summary>
        private AcopTransport.AcopLink thisAcopLink;
        /// <summary>
        /// The shared connection obtained by Attach or Execute. It is null before either call, when
        /// connecting failed, and after Detach.
        /// </summary>
        private StarsLink starsLink;

        // methods related to acop status
        internal int stsLastUpdate = 0, sts = 0;
        /// <summary>
        /// Returned unchanged by GetLinkCompletionSize, GetLinkTag and GetLinkTimestamp, and starts
        /// at 0.
        /// </summary>
        internal int lastLinkCompletionSize     = 0;
        internal int lastLinkTag                = 0;
        internal double lastLinkTimestamp       = 0;
        public AcopLinkCallback GetAcopLinkCallback() { return this.acopCallback; }

        /// <summary>
        /// Read once when the type is initialised. CheckStarsHomePath adds a trailing separator
        /// before any path is built, so node Node's key file becomes starsHome + "Node.key".
        /// </summary>
        static string starsHome                 = Environment.GetEnvironmentVariable("STARS_HOME");
        /// <summary>
        /// Shared by all instances. It holds one StarsLink per distinct node/host/key-file:port
        /// key, each with its own refnum of users.
        /// </summary>
        private static Dictionary<string, StarsLink> starsLinkTable = new Dictionary<string, StarsLink>();

        /// <summary>
        /// Last flags from SetConnectionParameters, Attach, Execute or SetFlags. It starts at
        /// simFlags.NONE, which is -1.
        /// </summary>
        private int flgs = (int)simFlags.NONE;
        private string addr, prop;
        private int doutOffset = -1, doutLength = -1;
        internal object dout;
        private object din;

        // class variables
        private AcopLinkCallback acopCallback = null;
        /// <summary>
        /// A static log shared by every instance and by the callback thread. It is trimmed
        /// oldest-first to MessageListSize.
        /// </summary>
        static LinkedList<string> msgs          = new LinkedList<string>();
        public const int MessageListSize        = 1000;

        /// <summary>
        /// Makes starsHome end in the platform separator so that plain string concatenation forms
        /// paths. It runs before each path is built, and once the separator is present, repeated
        /// calls change nothing.
        /// </summary>
        private static void CheckStarsHomePath()
        {
            String pathSepStr = Path.DirectorySeparatorChar.ToString();
            if (!starsHome.EndsWith(pathSepStr))
                starsHome += pathSepStr;
        }

        //
        //         CLASS METHODS FOR STARS LINK TABLE
        //
        public String GetPluginInformation()
        {
            return pluginInformation;
        }

        public void SetLinkStatus(int value)
        {
            // Sets the value that Execute returns after a reply and that GetLinkStatus reports.
            this.sts = value;
        }

        public void SetLinkStatusString(string sts)
        {
            this.stsString = sts;
        }
        // stars links are managed in a Dictionary
        public static String[] getStarsLinkTable()
        {
            // Lists the table keys in the form node/host/keyfile:port. An empty table yields a
            // single placeholder text instead of an empty array.
            if (starsLinkTable.Count > 0)
                return starsLinkTable.Keys.ToArray();
            else return new String[] { "no stars links found" };
        }
        // to be used in attach (link counts up)
        public static StarsLink getStarsLink(AcopLink slnk, String address)
        {
            // Expected layout is "/Node/host:port/Device". Empty entries are dropped, so
            // "/Node/localhost:6057/Io:Bpm:0" gives Node at [0] and localhost:6057 at [1].
            CheckStarsHomePath();
            String[] starsAddr = address.Split(new Char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (starsAddr.Length < 2)
                throw new Exception("invalid or incomplete STARS address");
            // The host and port are split at the colon; the text after it must parse as an int, or
            // the port exception is thrown.
            String[] starsHostPort = starsAddr[1].Split(new Char[] { ':' });
            int starsPort;
            if (!int.TryParse(starsHostPort[1], out starsPort))
                throw new Exception("no valid STARS port found in address");
            // The key file is named after the node, so the key path becomes starsHome +
            // "Node.key".
            StarsLink sl = getStarsLink(starsAddr[0], starsHostPort[0], starsHome + starsAddr[0] + ".key", starsPort);
            // On failure the reason is left in the caller's status string, which callers can read
            // after Attach or Execute returns -1.
            if (sl == null)
                slnk.stsString = "cannot connect to STARS server " + starsAddr[1];
            // a link counts once for the connection that it holds already
            else if (sl == slnk.starsLink)
                sl.refnum--;
            return sl;
        }
        public static StarsLink getStarsLink(String nodeName, String srvHost, String key, int port)
        {
            // The key combines every connection parameter, so links that differ only in key file
            // or port get separate connections.
            String linkKey = nodeName + "/" + srvHost+ "/" + key + ":" + port;
            StarsLink sl;
            if (starsLinkTable.TryGetValue(linkKey, out sl) == true)
            {
                // Each further lookup of an existing connection adds one user.
                sl.refnum++;
                return sl;
            }
            // The constructor catches connection errors itself and leaves no interface then: such
            // a link is not stored, so that a later call connects anew.
            sl = new StarsLink(nodeName, srvHost, key, port);
            if (sl.GetStarsInterface() == null)
                return null;
            starsLinkTable.Add(linkKey, sl);
            // A new entry starts with one user, the caller.
            sl.refnum = 1;
            return sl;
        }
        // to be used in detach (link counts down to remove )
        public static void removeStarsLink(String address, String device)
        {
            CheckStarsHomePath();
            // Parses the address exactly as getStarsLink does, so the same table key is rebuilt
            // and the right entry is counted down.
            String[] starsAddr = address.Split(new Char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (starsAddr.Length < 2)
                throw new Exception("invalid or incomplete STARS address");
            String[] starsHostPort = starsAddr[1].Split(new Char[] { ':' });
            int starsPort;
            if (!int.TryParse(starsHostPort[1], out starsPort))
                throw new Exception("no valid STARS port found in address");
            removeStarsLink(starsAddr[0], starsHostPort[0], starsHome + starsAddr[0] + ".key", starsPort, device);
        }
        public static void removeStarsLink(String nodeName, String srvHost, String key, int port, String device)
        {
            AddMessage("Remove stars link to " + srvHost + ":" + port);
            String linkKey = nodeName + "/" + srvHost + "/" + key + ":" + port;
            StarsLink sl;
            // An unknown key, for example one already removed by its last user, changes nothing
            // beyond the log line.
            if (starsLinkTable.TryGetValue(linkKey, out sl) == true)
            {
                // Only when the link's count reaches zero is the server told to stop sending
                // events for the device, the connection closed and the entry
                // dropped. Earlier detaches just count down.
                if (--sl.refnum == 0)
                {
                    StarsInterface si = sl.GetStarsInterface();
                    si.Send("System flgoff " + device);
                    si.Disconnect();
                    starsLinkTable.Remove(linkKey);
                }
                return;
            }
        }
        // parse ascni array or single object data string into a message string
        public static string GetStarsString(Object data)
        {
            // Null gives an empty string.
            if (data == null)
                return "";
            // Arrays are flattened element by element, each followed by a space: {1, 2.5} becomes
            // "1 2.5 " with a trailing space. Any other object uses ToString.
            if (data.GetType().IsArray)
            {
                StringBuilder sb = new StringBuilder();
                Array objData = (Array)data;
                foreach (Object obj in objData)
                    sb.Append(obj.ToString() + " ");
                return sb.ToString();
            }
            else
                return data.ToString();
        }
        public static void AddMessage(string msg)
        {
            // Locked, as the callback thread logs too.
            lock (msgs)
            {
            msgs.AddLast(msg);
            // Keeps at most MessageListSize entries by dropping the oldest, so the 1001st message
            // pushes out the first.
            while (msgs.Count > MessageListSize)
                msgs.RemoveFirst();
            }
        }
        public static string[] GetMessages()
        {
            // Returns a copy taken under the lock, so callers can walk it while the handler keeps
            // logging.
            lock (msgs)
                return msgs.ToArray();
        }
        //         CLASS METHODS FOR ACOP PLUGIN INTERFACE
        // Attach (connect) to the current configuration
        //
        public int Attach(int Flags, int interval, object reference, AcopLinkCallback cb)
        {		// use interval if read back required
            // Flags are stored here and also given to the transport link. The handler reads them
            // from there through GetFlags to pick one array element.
            this.flgs = Flags;
            this.acopCallback = cb;
            AddMessage("Attach " + addr);
            // Counts this link once as a user of the connection, however often it attaches or
            // executes; Detach releases it.
            starsLink = getStarsLink(this, addr);
            if (starsLink == null)
                return -1;
            thisAcopLink.SetFlags(Flags);
            // Registers the transport link with the connection so the handler can route replies to
            // it. Registering the same key again is ignored.
            starsLink.AddAcopLink(thisAcopLink);
            // Event mode: replies received while this flag is false do not release the semaphore.
            starsLink.SetIsSynchronous(false);
            // after control is established, register with Stars by command : System flgon Io:Bpm:0
            if (!starsLink.isinAddressList(addr))
                // note: this only works with IO devices. All other will fail.
                starsLink.GetStarsInterface().Send("System flgon " + addr.Split(new Char[] { '/' })[3]);
            return 0;
        }
        //
        // Detach an established STARS link
        //
        public int Detach()
        {
            // Every exception is swallowed and 0 is returned, so Detach can be called repeatedly
            // or before Attach.
            try
            {
                if (addr != null && starsLink != null)
                {
                    AddMessage("Detach " + prop);
                    // the device whose events Attach asked for, as in "System flgon Io:Bpm:0"
                    removeStarsLink(addr, addr.Split(new Char[] { '/' })[3]);
                    // Cleared so that a second Detach skips removal and cannot count the
                    // connection down twice.
                    starsLink = null;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
        //
        // Execute a command from the connection, synchronous behaviour
        //
        public int Execute(int Flags, int timeout)
        {
            flgs = Flags;
            // Execute counts this link as a user of the connection too, once, as Attach does.
            starsLink = getStarsLink(this, addr);
            if (starsLink == null)
                return -1;
            thisAcopLink.SetFlags(Flags);
            starsLink.AddAcopLink(thisAcopLink);
            // slightly problematic: how do you know it is for set operation?
            // you may simply make a read only connection. We error out in this case.
            bool isWriting = din != null;   // will always be false if from connection, only both for connection without address
            // For example, din = new double[] { 5 } gives " 5 " (with GetStarsString's trailing
            // space), so the text sent is "Io:Bpm:0 SetValue 5 ".
            string sout = isWriting ? " " + GetStarsString(din) : "";
            // Same index-3 device token as in Attach. Only the first space-separated token of the
            // property is sent as the command, e.g. "SetValue" of "SetValue _ChangedValue".
            string linkAddr = addr.Split(new Char[] { '/' })[3];
            string linkCmd = prop.Split(new Char[] { ' ' })[0];
            string msgOut = "Execute " + linkAddr + " " + linkCmd + sout;
            if (isWriting)
                msgOut += " (WRITE)";
            AddMessage(msgOut);
            // if we are reading, we need to wait for the responce to be received.
            // Wait on the Stars Callback Handler to release the semaphore; marked before sending,
            // since the reply may arrive before Send returns
            if (!isWriting)
                starsLink.SetIsSynchronous(true);
            // Sending the command: this is an asynchronous method of StarsInterface
            starsLink.GetStarsInterface().Send(linkAddr + " " + linkCmd + sout);
            // Writes return 0 at once; no reply is awaited.
            if (isWriting)
                return 0;
            try
            {
                // for now, we wait at most 5 seconds on the semaphore
                if (!starsLink.starsSynchronousSemaphore.WaitOne(5000))
                {
                    // After 5000 ms without a release, the read is reported as failed.
                    stsString = "timed out waiting for response";
                    AddMessage(stsString);
                    // Clearing the flag means a late reply no longer releases the semaphore, so
                    // the next read starts unsignalled.
                    starsLink.SetIsSynchronous(false);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // Any exception while waiting ends the same way as a timeout: the message is kept,
                // the flag is cleared, and -1 is returned.
                stsString = ex.Message;
                AddMessage("Error : " + stsString);
                starsLink.SetIsSynchronous(false);
                return -1;
            }
            return sts;         // as the handler set it from the reply: 0, or -1 for an error reply
        }
        // fill a structure with a string converted to fiit (if possible)
        private static Boolean ValueIsNumber(Type type)
        {
            // Only these eight type codes count as numbers. Byte, SByte, Decimal and all others go
            // to the default case and are treated as non-numeric.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Double:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// For numeric element types the text is parsed as a double, converted, and written into
        /// every element of an array target: an int[3] with "2.6" gets {3, 3, 3}. Parse or
        /// construction errors are swallowed.
        /// </summary>
        public void FillDataObjectFromString(Object src, String data)
        {
            if (src == null) { return; }
            // Null text becomes empty, which Double.Parse rejects, so numeric array targets then
            // keep their contents.
            if (data == null) { data = ""; }
            // For arrays the element type decides the conversion; for anything else the object's
            // own type does.
            Type type = src is Array ? src.GetType().GetElementType() : src.GetType();
            try
            {
                if (ValueIsNumber(type))
                {
                    object value = Convert.ChangeType(Double.Parse(data), type);
                    if (src is Array)
                    {
                        int length = ((Array)src).Length;
                        for (int i = 0; i < length; i++)
                            ((Array)src).SetValue(value, i);
                    }
                    else
                        src = value;
                    return;
                }
                object instance = Activator.CreateInstance(type, data);
                if (src is Array)
                {
                    int length = ((Array)src).Length;
                    for (int i = 0; i < length; i++)
                        ((Array)src).SetValue(instance, i);
                }
                else
                    src = instance;
            }
            catch (Exception)
            {
            }
        }
        public string[] GetChannelNames()
        {
            // No channel names are offered; callers get null.
            return null;
        }
        public string GetConnectionAddress()
        {
            return addr;
        }
        public string GetConnectionAddress(string Context, string Subsystem, string Server, string Device)
        {
            // Subsystem takes no part in the address. ("Node", "Stars", "host:port", "Io:Bpm:0")
            // gives "/Node/host:port/Io:Bpm:0", the layout that getStarsLink and the handler
            // parse.
            return "/" + Context + "/" + Server + "/" + Device;
        }
        public string GetConnectionHostAddress(string Address, string Property)
        {
            if (Address == null || Address.Length == 0)
                return null;
            // Keeps the first two non-empty segments, so "/Node/host:port/Io:Bpm:0" becomes
            // "/Node/host:port". Fewer than two segments gives null, and Property is not used.
            String[] starsAddr = Address.Split(new String[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (starsAddr.Length < 2)
                return null;
            return "/" + starsAddr[0] + "/" + starsAddr[1];
        }
        public string[] GetConnectionList(bool activeOnly)
        {
            return getStarsLinkTable();
        }
        public string GetConnectionProperty()
        {
            return prop;
        }
        public string GetConnectionProtocol()
        {
            return protocolName;
        }
        public string[] GetContextList()
        {
            try
            {
                // Contexts are the key file names found in starsHome. Any failure, including an
                // unset STARS_HOME or an unreadable directory, yields a single placeholder entry.
                return GetStarsKeyFiles();
            }
            catch (Exception)
            {
                return new String[] { "<no key file>" };
            }
        }
        private String[] GetStarsKeyFiles()
        {
            CheckStarsHomePath();
            // Each "*.key" file name without its extension is a node name, so Node.key lists as
            // Node, matching the key path that getStarsLink builds.
            String[] fileEntries = Directory.GetFiles(starsHome, "*.key");
            string[] result = new string[fileEntries.Length];
            for (int i = 0; i < fileEntries.Length; i++)
                result[i] = Path.GetFileNameWithoutExtension(fileEntries[i]);
            return result;
        }
        private String[] GetStarsServerNames()
        {
            CheckStarsHomePath();
            const String starsServerFile = "starsserver";
            try
            {
                // Each line of the file is one server name, returned as it stands.
                return File.ReadAllLines(starsHome + starsServerFile);
            }
            catch (Exception)
            {
                return new String[] { "<no server file>" };
            }
        }
        public int[] GetDataAsInteger()
        {
            try
            {
                // Succeeds only when the output object already is an int[]. Any other type makes
                // the cast throw, and the catch returns null.
                Object obj = GetOutputDataObject(addr, prop);
                if (obj == null) { return null; }
                return (int[])obj;
            }
            catch (Exception) { }
            return null;
        }
        public double[] GetDataAsNumber()
        {
            try
            {
                // Succeeds only for a double[]. Other types make the cast throw, and null is
                // returned.
                Object obj = GetOutputDataObject(addr, prop);
                if (obj == null) { return null; }
                return (double[])obj;
            }
            catch (Exception) { }
            return null;
        }
        public string[] GetDataAsString()
        {
            Object obj = GetOutputDataObject(addr, prop);
            if (obj == null) { return null; }
            // A double[] is formatted value by value with ToString and a string[] is returned as
            // it stands. Any other object is cast to String as a single entry.
            if (obj is Array)
            {
                if (obj is double[])
                    return ((double[])obj).Select(x => x.ToString()).ToArray();
                if (obj is string[])
                    return (string[])obj;
            }
            return new string[] { (String)obj };
        }
        public object GetDataObjectFromString(Type type, string data)
        {
            // Returns the text itself, whatever the type, once both arguments are non-null.
            if (data == null) { return null; }
            if (type == null) { return null; }
            return data;
        }
        public object GetDataObjectFromStringArray(Type type, string[] data)
        {
            if (data == null || data.Length == 0)
                return null;
            if (type == null)
                return null;
            try
            {
                int length = data.Length;
                // Numeric types parse each entry as a double and then convert it, so Int32 with
                // {"3.7", "2"} gives {4, 2} because the conversion rounds. One unparsable entry
                // makes the whole call return null. Non-numeric types get the string array back
                // unchanged.
                if (ValueIsNumber(type))
                {
                    Array array = Array.CreateInstance(type, length);
                    for (int i = 0; i < length; i++)
                    {
                        array.SetValue(Convert.ChangeType(Double.Parse(data[i]), type), i);
                    }
                    return array;
                }
                else
                    return data;
            }
            catch (Exception)
            {
            }
            return null;
        }
        public string GetDefaultContext()
        {
            return "";
        }
        public string GetDefaultDevice()
        {
            return "StarsDevice";
        }
        public string GetDefaultProperty()
        {
            return "";
        }
        public string GetDefaultServer()
        {
            // Default server in host:port form, the shape that getStarsLink parses from the
            // address.
            return "localhost:6057";
        }
        public string[] GetDeviceList(string context, string subsystem, string server, string property)
        {
            return new string[] { "StarsDevice" };
        }
        public DisplaySettings GetDisplaySettings(string Address, string Property)
        {
            // Fixed settings, marked as not stale, whatever address or property is asked for.
            DisplaySettings d_settings = new DisplaySettings(0,100,0,0,"", "",0,"");
            d_settings.SettingsStale(false);
            return d_settings;
        }
        public enum simFlags
        {
            /// <summary>
            /// A negative flag means no element is selected, so the handler passes whole arrays to
            /// such links.
            /// </summary>
            NONE = -1
        };
        public int GetFlags()
        {
            return flgs;
        }
        public void SetFlags(int flgs)
        {
            this.flgs = flgs;
        }
        public IDictionary<String, int> GetFlagsList()
        {
            return SelectList.Of<simFlags>();
        }
        public int GetHistoryPoints(double[][] data, ref int length, double StartTime, double StopTime, int Flags, int timeout)
        {
            // Not supported: returns 0 and leaves the data and length untouched.
            return 0;
        }
        public int GetImage(ref System.Drawing.Bitmap bt, ref string header)
        {
            return 0;
        }
        public int GetLinkCompletionSize()
        {
            return lastLinkCompletionSize;
        }
        public int GetLinkStatus()
        {
            return this.sts;
        }
        public string GetLinkStatusString()
        {
            return this.stsString;
        }
        public int GetLinkTag()
        {
            return this.lastLinkTag;
        }
        public double GetLinkTimestamp()
        {
            return this.lastLinkTimestamp;
        }
        public object GetOutputDataObject(string Address, string Property)
        {
            return GetOutputDataObject(Address, Property, null, 0);
        }
        public object GetOutputDataObject(string Address, string Property, object Reference, int Capacity)
        {
            // First asks the transport link registered under this link's key. Its stored output,
            // set by the handler, is returned when the requested address and property match this
            // link's, ignoring case.
            AcopTransport.AcopLink lnk = AcopLinkFactory.GetAcopLink(thisAcopLink.GetConnectionKey());
            if (lnk != null)
            {
                try
                {
                    // Exceptions from this comparison are swallowed, and the type hint below is
                    // tried instead.
                    if (Address.Equals(this.addr, StringComparison.OrdinalIgnoreCase)
                      && Property.Equals(this.prop, StringComparison.OrdinalIgnoreCase))
                        return lnk.GetOutputDataObject();
                }
                catch (Exception) { }
            }
            // The property may carry a type hint after a colon. "GetValue:Double[4]" returns a new
            // double[4] and "GetValue:Double" returns double[1]. With no colon or an unknown hint,
            // the result is null.
            String[] propArray = Property.Split(new Char[] { ':' });
            if (propArray.Length > 1)
            {
                // Overwrites this link's property with the bare name, so later calls and Execute
                // use "GetValue" alone.
                prop = propArray[0];
                if (propArray[1].StartsWith("Double"))
                {
                    String[] length = propArray[1].Split(new Char[] { '[' });
                    if (length.Length == 1)
                        return new double[1];
                    else
                    {
                        length[1] = length[1].Replace("]", "");
                        return new double[int.Parse(length[1])];
                    }
                }
                else if (propArray[1].StartsWith("Integer"))
                {
                    // Integer hints follow the same pattern as Double and return an int array.
                    String[] length = propArray[1].Split(new Char[] { '[' });
                    if (length.Length == 1)
                        return new int[1];
                    else
                    {
                        length[1] = length[1].Replace(']', '\0');
                        return new int[int.Parse(length[1])];
                    }
                }
            }
            return null;
        }
        public string[] GetPropertyList(string context, string subsystem, string server, string device)
        {
            // Each entry is a space-separated token list. Execute sends only the first token,
            // while the handler matches a reply command against any token. So "GetValue @GetValue
            // _ChangedValue" sends GetValue and accepts @GetValue replies and _ChangedValue
            // events.
            return new String[] { "GetValue", "SetValue", "SetValue _ChangedValue", "@GetValue _ChangedValue", "GetValue @GetValue _ChangedValue" };
        }
        public string[] GetServerList(string context, string subsystem)
        {
            return GetStarsServerNames();
        }
        public string[] GetSubSystemList(string context)
        {
            return new string[] { "Stars" };
        }
        public int GetTraceData(ref AcopTrace tdata)
        {
            return 0;
        }
        public string[] GetTransportMessages()
        {
            return GetMessages();
        }
        public int GetTransportStatus()
        {
            return 0;
        }
        public double[] GetXAxis()
        {
            Object obj = GetOutputDataObject(addr, prop);
            double[] dArray = new double[((Array)obj).Length];
            // if we have object properties, the values may have X information
            if (obj is String[])
            {
                string[] sArray = (String[])obj;
                for (int i = 0; i < dArray.Length; i++)
                {
                    String[] sData = sArray[i].Split(new Char[] { ':' });
                    dArray[i] = Double.Parse(sData[0]);
                }
                return dArray;
            }
            for (int i = 0; i < dArray.Length; i++)
                dArray[i] = i;
            return dArray;
        }
        public double[] GetYAxis()
        {
            Object obj = GetOutputDataObject(addr, prop);
            // Branches on the element type. Double arrays are returned as they stand and int
            // arrays are widened. Strings in "x:y" form give y, so "2.5:7" gives 7. Other element
            // types give null.
            TypeCode tcode = Type.GetTypeCode(obj.GetType().GetElementType());
            switch (tcode)
            {
                case TypeCode.Double:
                    return ((double[])obj);
                case TypeCode.Int32:
                    int[] iArray = (int[])obj;
                    double[] values = new double[iArray.Length];
                    for (int i = 0; i < iArray.Length; i++)
                        values[i] = iArray[i];
                    return values;
                case TypeCode.String:
                    // object properties contain their numeric values, too.
                    double[] dArray = new double[((String[])obj).Length];
                    string[] sArray = (String[])obj;
                    for (int i = 0; i < dArray.Length; i++)
                    {
                        String[] sData = sArray[i].Split(new Char[] { ':' });
                        dArray[i] = double.Parse(sData[1]);
                    }
                    return dArray;
                default:
                    return null;
            }
        }
        public bool HasDeviceQueryPrecedence(string context, string subsystem, string server)
        {
            return false;
        }
        public bool HasLinkStatusChanged()
        {
            // Compares sts with stsLastUpdate, which starts at 0: an sts of -1 reports a change.
            return sts != stsLastUpdate;
        }
        public bool HasPropertyQueryPrecedence(string context, string subsystem, string server)
        {
            return false;
        }
        public int LockAccess(string Address)
        {
            return 0;
        }
        public int MonitorTrace(bool scheduled, int interval, AcopLinkCallback cb)
        {
            return 0;
        }
        /// <summary>
        /// Has to be called before Attach, Execute or any data read, since all of them use this
        /// link's connection key.
        /// </summary>
        public void SetAcopLink(AcopTransport.AcopLink acopLink)
        {
            this.thisAcopLink = acopLink;
        }
        public void SetConnectionParameters(string Address, string Property, object DataOut, int offset, int length,
                                object DataIn, int Flags, object acop)
        {
            // Only stores the values; nothing connects until Attach or Execute.
            this.addr = Address;
            this.prop = Property;
            this.dout = DataOut;
            this.doutOffset = offset;
            this.doutLength = length;
            this.din = DataIn;
            this.flgs = Flags;
        }
        public void StartDebuggingSession()
        {
        }
        public int UnlockAccess(string Address)
        {
            return 0;
        }
        public void StopMonitorTrace()
        {
        }
        public string[] GetBrowsingHierarchy()
        {
            // One label per browsing level, in order, with the second left empty.
            return new string[] { "Node name [GUI]", "", "Host : Port", "Node name [IO]", "Command / Event", "Array index" };
        }

        //
        //         INNER CLASSES
        //
        public class StarsLink
        {
            // events, callbacks, and other cosmetics
            public Semaphore starsSynchronousSemaphore = new Semaphore(0, 1);       // start unsignalled: a read waits until the handler releases it
            /// <summary>
            /// Transport links served by this connection, keyed by connection key. Access is locked
            /// where links are added and where the handler walks them, since the handler runs on
            /// the StarsInterface callback thread.
            /// </summary>
            private Dictionary<String, AcopTransport.AcopLink> acopLnks = new Dictionary<String, AcopTransport.AcopLink>();
            /// <summary>
            /// This connection's own count of users. A new link starts at 1; removeStarsLink tears
            /// the link down when it reaches 0.
            /// </summary>
            internal int refnum = 0;
            public const string ERROR_TOKEN = "Er:";                   // definition for stars errors

            //
            // some local variables to store active Stars settings
            //
            private StarsInterface si;
            public StarsInterface GetStarsInterface() { return si; }
            /// <summary>
            /// True while a reading Execute waits. Only then does a reply whose command starts with
            /// "@" release the semaphore.
            /// </summary>
            private bool isStarsSynchronous;
            public void SetIsSynchronous(Boolean value)
            {
                isStarsSynchronous = value;
                AcopLink.AddMessage(si.svrHost + "set synchronous state to " + value);
            }
            public Boolean IsSynchronous()
            {
                return isStarsSynchronous;
            }
            /// <summary>
            /// Tokens of the last parsed reply, set to null after an error reply.
            /// </summary>
            private String[] vals;
            /// <summary>
            /// Carries over between replies. It returns to double whenever a reply's first token
            /// parses as a double, and becomes string once any token fails to parse.
            /// </summary>
            private Type valuetype = typeof(double);

            public StarsLink(String nodeName, String srvHost, String key, int port)
            {
                CheckStarsHomePath();
                AddMessage("creating stars link to " + srvHost + ":" + port);
                // The callback handler starts only after Connect succeeds. A StarsException from
                // either call leaves si null, which getStarsLink takes as a failed connection.
                si = new StarsInterface(nodeName, srvHost, key, port);
                try
                {
                    si.Connect();
                    si.StartCbHandler(new StarsCbHandler(starsHandler));
                }
                catch (StarsException e)
                {
                    AddMessage("Error creating stars link: " + e.Message);
                    si = null;
                }
            }
            public void AddAcopLink(AcopTransport.AcopLink lnk)
            {
                lock (this.acopLnks)
                {
                    // Duplicate keys are ignored, so Attach and Execute on the same link register
                    // it only once.
                    if (this.acopLnks.ContainsKey(lnk.GetConnectionKey()))
                        return;
                    this.acopLnks.Add(lnk.GetConnectionKey(), lnk);
                }
            }
            // check, which type of dato to expect with next read command
            // get whole string, the parameters, not a single one (returns 0)
            private bool isIntegerType(String starsParameterString)
            {
                int value;
                return int.TryParse(starsParameterString, out value);
            }

            private bool isDoubleType(String starsParameterString)
            {
                double value;
                return double.TryParse(starsParameterString, out value);
            }
            public bool isinAddressList(String nAddr)
            {
                int occurance = 0;
                foreach (AcopTransport.AcopLink lnk in this.acopLnks.Values)
                    if (lnk.GetAddress() == nAddr && lnk.GetAcopLinkCallback() != null)
                        occurance++;
                // True only when more than one attached link (one with a callback) shares the
                // address; a single one, the link attaching now, counts as "not yet registered".
                if (occurance > 1) return true;
                return false;
            }
            // implement callback handler
            private void starsHandler(Object sender, StarsCbArgs ev)
            {
                // Only commands starting with "@" (replies to a read) or "_" (events) carry data;
                // all others are just logged.
                if (ev.command.StartsWith("@") || ev.command.StartsWith("_"))
                {
                    if (ev.parameters.Contains(ERROR_TOKEN))
                    {
                        // Everything after "Er:" becomes the status string, so "Er: Bad command"
                        // gives " Bad command" with its leading space.
                        int idx = ev.parameters.IndexOf(ERROR_TOKEN) + ERROR_TOKEN.Length;
                        string subStr = ev.parameters.Substring(idx);
                        AcopLink.AddMessage(ev.parameters);
                        // Error replies go to every link on this connection, not only the one that
                        // asked. Each gets status -1, the error text and its callback.
                        lock (this.acopLnks)
                            foreach (AcopTransport.AcopLink lnk in this.acopLnks.Values)
                            {
                                lnk.SetLinkStatus(-1);
                                lnk.SetLinkStatusString(subStr);
                                AcopLinkCallback acopCallBack;
                                if ((acopCallBack = lnk.GetAcopLinkCallback()) != null)
                                    acopCallBack.callback(lnk);
                                // release the semaphore if the command was synchronous (starts with "@")
                                if (IsSynchronous() && ev.command.StartsWith("@"))
                                {
                                    // Because SetIsSynchronous(false) follows the first release,
                                    // later links skip it, so one error reply releases at most
                                    // once.
                                    AcopLink.AddMessage("release synchronous semaphore");
                                    this.starsSynchronousSemaphore.Release();
                                    SetIsSynchronous(false);
                                }
                            }
                        vals = null;
                        // error message obtained
                        return;
                    }
                    // convert the Stars message to the numeric array
                    vals = ev.parameters.Split(new Char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // message with no values
                    if (vals.Length == 0)
                        return;
                    // cannot be none numerical
                    if (isDoubleType(vals[0]))
                        valuetype = typeof(double);
                    // create object to write
                    object dataObject = null;
                    // Example: "1.5, 2 3" splits on spaces and commas into three tokens, giving
                    // double[] {1.5, 2, 3}. "1.5 abc" fails at abc and switches to string, giving
                    // string[] {"1.5", "abc"}.
                    switch (Type.GetTypeCode(valuetype))
                    {
                        case TypeCode.Double: {
                            double[] dValues = new double[vals.Length];
                            for (int idx = 0; idx < vals.Length; idx++)
                            {
                                if (!double.TryParse(vals[idx], out dValues[idx]))
                                {
                                    valuetype = typeof(string);
                                    // The goto re-enters the switch at the string case and drops
                                    // the partly filled numeric array.
                                    goto case TypeCode.String;
                                }
                            }
                            dataObject = dValues;
                            break;
                        }
                        // valuetype is only ever assigned double or string in this class, so these
                        // typed cases depend on that field alone.
                        case TypeCode.Single: {
                            float[] fValues = new float[vals.Length];
                            for (int idx = 0; idx < vals.Length; idx++)
                            {
                                if (!float.TryParse(vals[idx], out fValues[idx]))
                                {
                                    valuetype = typeof(string);
                                    goto case TypeCode.String;
                                }
                            }
                            dataObject = fValues;
                            break;
                        }
                        case TypeCode.Int16: {
                            short[] sValues = new short[vals.Length];
                            for (int idx = 0; idx < vals.Length; idx++)
                            {
                                if (!Int16.TryParse(vals[idx], out sValues[idx]))
                                {
                                    valuetype = typeof(string);
                                    goto case TypeCode.String;
                                }
                            }
                            dataObject = sValues;
                            break;
                        }
                        case TypeCode.Int32: {
                            int[] iValues = new int[vals.Length];
                            for (int idx = 0; idx < vals.Length; idx++)
                            {
                                if (!Int32.TryParse(vals[idx], out iValues[idx]))
                                {
                                    valuetype = typeof(string);
                                    goto case TypeCode.String;
                                }
                            }
                            dataObject = iValues;
                            break;
                        }
                        case TypeCode.Int64: {
                            long[] lValues = new long[vals.Length];
                            for (int idx = 0; idx < vals.Length; idx++)
                            {
                                if (!Int64.TryParse(vals[idx], out lValues[idx]))
                                {
                                    valuetype = typeof(string);
                                    goto case TypeCode.String;
                                }
                            }
                            dataObject = lValues;
                            break;
                        }
                        case TypeCode.String:
                            dataObject = vals;
                            break;
                        case TypeCode.UInt16:
                        case TypeCode.UInt32:
                        case TypeCode.UInt64:
                            break;
                    }
                    lock (this.acopLnks)
                        foreach (AcopTransport.AcopLink lnk in this.acopLnks.Values)
                        {
                            String address = lnk.GetAddress();
                            if (address == null)
                                return;
                            // Index 3 of "/Node/host:port/Io:Bpm:0" is the device, compared here
                            // with the reply's sender.
                            address = address.Split(new Char[] { '/' })[3];
                            // note: Address is node name   (trim off first token)
                            if (address != ev.from)
                                continue;
                            // A link accepts the reply if any space-separated token of its
                            // property equals the reply command.
                            String[] propTokens = lnk.GetProperty().Split(new Char[] { ' ' });
                            foreach (String prop in propTokens)
                                if (prop == ev.command)
                                {
                                    int flag = lnk.GetFlags();              // flag is used to select the element to output
                                    object linkData = dataObject;           // each link picks from the whole reply
                                    // A non-negative flag picks one element from a multi-value
                                    // double reply: reply "1 2 3" with flag 1 gives {2}. A flag
                                    // past the end, or a single-value reply, passes the whole
                                    // array.
                                    if ((flag >= 0) && (dataObject is double[]))
                                    {
                                        double[] dataArray = (double[])dataObject;
                                        if (dataArray.Length > 1 && (flag < dataArray.Length))
                                            linkData = new double[] { dataArray[flag] };
                                    }
                                    // The output data is set before the callback runs, so the
                                    // callback reads the new values with status 0.
                                    lnk.SetOutputDataObject(linkData);
                                    lnk.SetLinkStatus(0);
                                    lnk.SetLinkStatusString("success");
                                    AcopLinkCallback acopCallBack;
                                    if ((acopCallBack = lnk.GetAcopLinkCallback()) != null)
                                        acopCallBack.callback(lnk);
                                    // release the semaphore if the command was synchronous (starts with "@")
                                    if (!IsSynchronous() || !ev.command.StartsWith("@"))
                                        break;
                                    // Released once, then cleared, so a second matching link does
                                    // not release again for the same reply.
                                    this.starsSynchronousSemaphore.Release();
                                    SetIsSynchronous(false);
                                    break;
                                }
                        }
                }
                else
                    AcopLink.AddMessage(ev.parameters);
            }
        }       // End of STARS Link class
    }
}
