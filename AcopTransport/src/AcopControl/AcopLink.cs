using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Linq;
using AcopTransport;

namespace AcopControl
{
    /// <summary>
    /// Wraps one transport link for one control. The static tables map connection keys to links and
    /// each control to its cached, ordered list of attached links.
    /// </summary>
    public class AcopLink
    {
        private static AcopLink anchor = null; // shared default link instance
        private static int defaultInterval = 1000; // acquisition rate in milliseconds
        private static string defaultProtocol = null; // default protocol

        /// <summary>
        /// Declared but never read or written.
        /// </summary>
        private static OrderedDictionary olnkTbl = new OrderedDictionary();
        /// <summary>
        /// Keys are built by the transport key maker from protocol, address, property, data
        /// objects, flags and control. Lookups by control match key prefixes against the control's
        /// hash code string.
        /// </summary>
        private static Dictionary<String, AcopLink> lnkTbl = new Dictionary<String, AcopLink>(); // global accessor for mapping acop controls to their respective value pairs
        /// <summary>
        /// Per-control snapshot of attached links in creation order. It is rebuilt only when the
        /// control is marked stale or when its cached list is empty.
        /// </summary>
        private static Dictionary<Component, AcopLink[]> lstTbl = new Dictionary<Component, AcopLink[]>(); // cache for faster link table browsing
        /// <summary>
        /// Set by markAsStale. It is cleared only when GetAcopLinkTable(target) finds no control
        /// still marked stale, so one stale control makes every control's cache check its own flag.
        /// </summary>
        private static bool lnkTblStale = false; // whether link table has been modified
        private static Dictionary<Component, Boolean> lstStale = new Dictionary<Component, Boolean>(); // associates staleness with acop control instance
        /// <summary>
        /// Incremented in the constructor to give each link a creation rank. It is used to sort
        /// per-control link lists. As a uint it wraps to 0 after 4294967295 links.
        /// </summary>
        private static uint orderedRefCounter = 0;

        AcopTransport.AcopLink alnk = null; // the link object
        Component thisAcop = null; // current object
        int did = -1; // current display id
        int lid = -1, sts = -1; // link status
        string addr = null, prop = null, prot = null; // current address property and protocol
        /// <summary>
        /// Only cleared by the callback. Setting it true is left to callers through
        /// setCallbackPending.
        /// </summary>
        bool callbackPending = false; // flag if a link timeout event is underway, used for supporting asynchronous (event driven) update mode
        object cbref = null; // callback (user) reference
        /// <summary>
        /// Execute overwrites this with its timeout. Attach keeps the previous value when it is
        /// passed an interval of zero or less.
        /// </summary>
        int intvl = 0; // current interval (in milliseconds)
        /// <summary>
        /// Flags are OR-ed in by every Execute and Attach and are never cleared, so a flag once
        /// used stays on for later connections of this link.
        /// </summary>
        int flgs = 0; // current link flags
        object dout = null; // output data structure
        object din = null; // input data structure
        string[] channelNames = null;
        acopCallback thisCallback = null; // the callback handler
        /// <summary>
        /// Lookup key in lnkTbl. Detach removes the table entry under this key, so it must match
        /// the key used in AddAcopLink.
        /// </summary>
        string linkKey = null;
        bool takenFromTable = false; // set when Detach removed this link's own table entry
        /// <summary>
        /// Creation rank from orderedRefCounter. It stays 0 if the constructor failed before
        /// assigning it.
        /// </summary>
        uint orderedId = 0;

        // returns the acop control instance this acop link manages
        public Component GetAcopControl() { return thisAcop; }
        // sets the acop control instance 
        public void SetAcopControl(Component acop) { thisAcop = acop; }

        public delegate void acopTransportUpdate(Object sender, AcopLink lnk); // link update event
        public event acopTransportUpdate acopUpdated; // controller event handler

        /// <summary>
        /// Transport callback that raises acopUpdated on the owning control's UI thread when the
        /// control is a UserControl.
        /// </summary>
        private class acopCallback : AcopTransport.AcopLinkCallback
        {
            AcopLink thisAcopLink = null; // reference to parent link object
            Component thisAcopControl = null;
            private delegate void callbackDelegate(AcopTransport.AcopConnection lnk); // delegate for supporting invokeRequired for interthread ops
            callbackDelegate cbInvokedDelegate = null;
            public acopCallback(AcopLink alink)
            {
                thisAcopLink = alink;
                // The link constructor builds this callback before any SetAcopControl call can
                // run, so the control is read again at each callback.
                if (alink != null) thisAcopControl = alink.GetAcopControl();
            }
            public void callback(AcopTransport.AcopConnection lnk)
            {
                thisAcopControl = thisAcopLink.GetAcopControl();
                if (thisAcopControl != null && thisAcopControl is UserControl)
                {
                    UserControl ctrl = (UserControl)thisAcopControl;
                    if (ctrl.InvokeRequired)
                    {
                        while (cbInvokedDelegate != null) Thread.Sleep(1);
                        cbInvokedDelegate = new callbackDelegate(this.callback);
                        // Invoke blocks the transport thread until the UI thread has re-entered
                        // callback. That re-entry takes the non-marshalled path and resets
                        // cbInvokedDelegate.
                        ctrl.Invoke(cbInvokedDelegate, new object[] { lnk });
                        return;
                    }
                }
                // default invocation
                lock (this)
                {
                // Pending is cleared before the handlers run, so a handler may start a new
                // asynchronous request.
                thisAcopLink.setCallbackPending(false); // callback is no longer pending
                if (thisAcopLink.acopUpdated != null) thisAcopLink.acopUpdated(thisAcopLink, thisAcopLink);             
                }
                // Releases the spin wait above, both for direct calls and for the re-entrant
                // UI-thread call.
                cbInvokedDelegate = null;
            }
        } // private class acopCallback : AcopTransport.AcopLinkCallback

        public static int GetDefaultInterval()
        {
            return defaultInterval;
        }

        /// <summary>
        /// Creates the shared anchor link on first use. The protocol is cached from the anchor only
        /// while defaultProtocol is still null.
        /// </summary>
        public static String GetDefaultProtocol()
        {
            if (anchor == null) anchor = new AcopLink();
            if (defaultProtocol == null && anchor.alnk != null) defaultProtocol = anchor.alnk.GetProtocol();
            return defaultProtocol;
        }

        /// <summary>
        /// Instantiate and returns the default context target based on the protocol
        /// </summary>
        /// 
        /// <param name="protocol">
        /// the protocol string part
        /// </param>
        /// 
        /// <returns>
        /// the default context part string
        /// </returns>
        public static String GetDefaultContext(String protocol)
        {
            // Returns the placeholder "<unavailable>" when the anchor's transport link could not
            // be created, for example when the constructor swallowed an exception.
            if (anchor == null) anchor = new AcopLink(); if (anchor.alnk == null) return "<unavailable>";
            if (defaultProtocol == null) defaultProtocol = anchor.alnk.GetProtocol();
            // A null protocol falls back to the cached default protocol.
            if (protocol == null) protocol = defaultProtocol;
            return anchor.alnk.GetDefaultContext(protocol);
        }

        /// <summary>
        /// Instantiate and returns the default server target based on the protocol
        /// </summary>
        /// 
        /// <param name="protocol">
        /// the protocol string part
        /// </param>
        /// 
        /// <returns>
        /// the default server part string
        /// </returns>
        public static String GetDefaultServer(String protocol)
        {
            if (anchor == null) anchor = new AcopLink(); if (anchor.alnk == null) return "<unavailable>";
            if (defaultProtocol == null) defaultProtocol = anchor.alnk.GetProtocol();
            if (protocol == null) protocol = defaultProtocol;
            return anchor.alnk.GetDefaultServer(protocol);
        }

        /// <summary>
        /// Instantiate and returns the default device target based on the protocol
        /// </summary>
        /// 
        /// <param name="protocol">
        /// the protocol string part
        /// </param>
        /// 
        /// <returns>
        /// the default device part string
        /// </returns>
        public static String GetDefaultDevice(String protocol)
        {
            if (anchor == null) anchor = new AcopLink(); if (anchor.alnk == null) return "<unavailable>";
            if (defaultProtocol == null) defaultProtocol = anchor.alnk.GetProtocol();
            if (protocol == null) protocol = defaultProtocol;
            return anchor.alnk.GetDefaultDevice(protocol);
        }

        /// <summary>
        /// Instantiate and returns the default process variable target based on the protocol
        /// </summary>
        /// 
        /// <param name="protocol">
        /// the protocol string part
        /// </param>
        /// 
        /// <returns>
        /// the default process variable name
        /// </returns>
        public static String GetDefaultProperty(String protocol)
        {
            if (anchor == null) anchor = new AcopLink(); if (anchor.alnk == null) return "<unavailable>";
            if (defaultProtocol == null) defaultProtocol = anchor.alnk.GetProtocol();
            if (protocol == null) protocol = defaultProtocol;
            return anchor.alnk.GetDefaultProperty(protocol);
        }

        public String GetAddress()
        {
            return addr;
        }

        public String GetProperty()
        {
            return prop;
        }

        public String GetProtocol()
        {
            return prot;
        }

        public void SetProtocol(String protocol)
        {
            prot = protocol;
            // Keeps the transport link's protocol in step with this wrapper's copy.
            if (alnk != null) alnk.SetProtocol(prot);
        }

        public int GetDisplayId()
        {
            return did;
        }

        public void SetDisplayId(int id)
        {
            did = id;
        }

        public void SetIdle()
        {
            // Any negative link id means not attached. See IsAttached and the busy check in
            // GetAcopLink.
            lid = -1; // mark as idle
        }

        public int GetLinkId()
        {
            return lid;
        }

        public void SetLinkId(int value)
        {
            lid = value;
        }

        public bool IsAttached()
        {
            return (lid >= 0);
        }

        public bool isCallbackPending()
        {
            return callbackPending;
        }

        public void setCallbackPending(bool value)
        {
            callbackPending = value;
        }

        public bool TransportAvailable()
        {
            if (alnk == null) return false;
            return true;
        }

        public int GetStatus()
        {
            // The last known status is cached so that it can still be returned after alnk is gone.
            if (alnk != null) sts = alnk.GetLinkStatus();
            return sts;
        }

        public String GetStatusString()
        {
            if (alnk != null) return alnk.GetLinkStatusString();
            return "no link exists for this acop";
        }

        public bool HasLinkStatusChanged()
        {
            return alnk != null && alnk.HasLinkStatusChanged();
        }

        public void SetOutputDataObject(object value)
        {
            dout = value;
        }

        public object GetOutputDataObject()
        {
            return dout;
        }

        public object GetInputDataObject()
        {
            return din;
        }

        public object GetCallbackReference()
        {
            return cbref;
        }

        public static String GetConnectionAddress(String protocol, String context, String subsystem, String server, String device)
        {
            // Unlike the getters above, these browsing helpers do not check anchor.alnk for null.
            // If the transport link could not be created, they throw NullReferenceException.
            if (anchor == null) anchor = new AcopLink(protocol); return anchor.alnk.GetConnectionAddress(protocol, context, subsystem, server, device);
        }

        public static String GetConnectionHostAddress(String protocol, String address, String property)
        {
            if (anchor == null) anchor = new AcopLink(protocol); return anchor.alnk.GetConnectionHostAddress(protocol, address, property);
        }

        public static Boolean GetAddrBrowsing()
        {
            if (anchor == null) anchor = new AcopLink(); return anchor.alnk.GetAddrBrowsing();
        }

        public static String[] GetBrowsingHierarchy(String protocol)
        {
            if (anchor == null) anchor = new AcopLink(protocol); return anchor.alnk.GetBrowsingHierarchy(protocol);
        }

        public static String[] GetProtocolList()
        {
            if (anchor == null) anchor = new AcopLink(); return anchor.alnk.GetProtocolList();
        }

        public static String[] GetContextList(String protocol)
        {
            if (anchor == null) anchor = new AcopLink(protocol); String[] ll = null;
            try
            {
                ll = anchor.alnk.GetContextList(protocol);
                // A list that fails or cannot be sorted, including a null result, becomes a single
                // "<unavailable>" entry.
                Array.Sort(ll);
            }
            catch (Exception)
            {
                ll = new String[] { "<unavailable>" };
            }
            return ll;
        }

        public static String[] GetSubSystemList(String protocol, String context)
        {
            if (anchor == null) anchor = new AcopLink(protocol); String[] ll = null;
            try
            {
                ll = anchor.alnk.GetSubSystemList(protocol, context);
                Array.Sort(ll);
            }
            catch (Exception)
            {
                ll = new String[] { "<unavailable>" };
            }
            return ll;
        }

        public static String[] GetServerList(String protocol, String context, String subsystem)
        {
            if (anchor == null) anchor = new AcopLink(protocol); String[] ll = null;
            try
            {
                ll = anchor.alnk.GetServerList(protocol, context, subsystem);
                Array.Sort(ll);
            }
            catch (Exception)
            {
                ll = new String[] { "<unavailable>" };
            }
            return ll;
        }

        public static String[] GetPropertyList(String protocol, String context, String subsystem, String server, String device)
        {
            if (anchor == null) anchor = new AcopLink(protocol); String[] ll = null;
            try
            {
                ll = anchor.alnk.GetPropertyList(protocol, context, subsystem, server, device);
                Array.Sort(ll);
            }
            catch (Exception)
            {
                ll = new String[] { "<unavailable>" };
            }
            return ll;
        }

        public static String[] GetDeviceList(String protocol, String context, String subsystem, String server, String property)
        {
            if (anchor == null) anchor = new AcopLink(protocol); String[] ll = null;
            try
            {
                // Device lists are returned in transport order and are not sorted, unlike the
                // other browse lists.
                ll = anchor.alnk.GetDeviceList(protocol, context, subsystem, server, property);
            }
            catch (Exception)
            {
                ll = new String[] { "<unavailable>" };
            }
            return ll;
        }

        public static IDictionary<String, int> GetFlagsList(String protocol)
        {    
           if (anchor == null) anchor = new AcopLink(protocol); 
            try
            {
                return anchor.alnk.GetFlagsList(protocol);
            }
            catch (Exception)
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// The property argument is not passed on. This overload gives the same answer as the
        /// four-argument version.
        /// </summary>
        public static bool HasPropertyQueryPrecedence(String protocol, String context, String subsystem, String server, String property)
        {
            if (anchor == null) anchor = new AcopLink(protocol);
            try
            {
                return anchor.alnk.HasPropertyQueryPrecedence(protocol, context, subsystem, server);
            }
            catch (Exception)
            {
                // ignore
            }
            return false;
        }

        public static bool HasPropertyQueryPrecedence(String protocol, String context, String subsystem, String server)
        {
            if (anchor == null) anchor = new AcopLink(protocol);
            try
            {
                return anchor.alnk.HasPropertyQueryPrecedence(protocol, context, subsystem, server);
            }
            catch (Exception)
            {
                // ignore
            }
            return false;
        }

        public static bool HasDeviceQueryPrecedence(String protocol, String context, String subsystem, String server)
        {
            if (anchor == null) anchor = new AcopLink(protocol);
            try
            {
                return anchor.alnk.HasDeviceQueryPrecedence(protocol, context, subsystem, server);
            }
            catch (Exception)
            {
                // ignore
            }
            return false;
        }

        public void SetTransportUpdatedEvent(acopTransportUpdate evn)
        {
            // Only the first handler passed is stored. Later calls are ignored while any handler
            // is subscribed.
            if (acopUpdated == null) acopUpdated = evn;
        }

        ///////////////////////////////////////////////////////////// static utilities //////////////////////////////////////////////////////////////

        public static Object GetOutputDataObject(AcopLink link, String address, String property, Object Reference, int Capacity)
        {
            // Copies the link's protocol into the shared anchor, which changes the protocol seen
            // by later anchor-based helpers.
            if (anchor == null) anchor = new AcopLink(); else if (link != null) anchor.prot = link.prot;
            bool isLinked = (link != null && link.alnk != null);
            AcopTransport.AcopLink alink = (isLinked ? link.alnk : anchor.alnk);
            // The transport data structure is built once per link and reused. Changing address or
            // capacity later does not rebuild it.
            if (isLinked && link.dout != null) return link.dout; // generate data structure once only!
            // With no usable link, the object comes from the anchor and is not cached anywhere.
            Object obj = alink.GetOutputDataObject(address, property, Reference, Capacity);
            if (isLinked) link.dout = obj;
            return obj; 
        }

        public static Object GetOutputDataObject(String address, String property, Object Reference, int Capacity)
        {
            return GetOutputDataObject(null, address, property, Reference, Capacity);
        }

        public static Object GetOutputDataObject(AcopLink link, String address, String property)
        {
            if (anchor == null) anchor = new AcopLink(); else if (link != null) anchor.prot = link.prot;
            bool isLinked = (link != null && link.alnk != null);
            AcopTransport.AcopLink alink = (isLinked? link.alnk : anchor.alnk);
            if (isLinked && link.dout != null) return link.dout; // generate data structure once only!
            Object obj = alink.GetOutputDataObject(address, property);
            if (isLinked) link.dout = obj;
            return obj;
        }

        public static Object GetOutputDataObject(String address, String property)
        {
            return GetOutputDataObject(null, address, property);
        }

        public static Object GetDataObjectFromString(Object reference, String data)
        {
            // For arrays the element type is used, so an int[] reference parses the string as int
            // values.
            if (reference == null) return null;  else return (GetDataObjectFromString((reference is Array) ? reference.GetType().GetElementType() : reference.GetType(), data));
        } //  public static Object GetDataObjectFromString(Object reference, String data)

        public static Object GetDataObjectFromString(Type type, String data)
        {
            return GetDataObjectFromString(null, type, data);
        } //  public static Object GetDataObjectFromString(Type type, String data)

        public static Object GetDataObjectFromString(AcopLink link, Type type, String data)
        {
            if (anchor == null) anchor = new AcopLink();
            AcopTransport.AcopLink alink = (link != null && link.alnk != null) ? link.alnk : anchor.alnk;
            // A link whose alnk is null still supplies its own protocol while the anchor's
            // transport does the work.
            String prot = (link != null) ? link.prot : anchor.prot;
            return alink.GetDataObjectFromString(prot, type, data);
        } //  public static Object GetDataObjectFromString(AcopLink link, Type type, String data)

        /// <summary>
        /// Generates a data structure from an array listing of values
        /// </summary>
        /// 
        /// <param name="type">
        /// the data type we want to create
        /// </param>
        /// 
        /// <param name="data">
        /// raw array data (as flat string data)
        /// </param>
        /// 
        /// <returns>
        /// a data structure instance
        /// </returns>
        public static Object GetDataObjectFromStringArray(Type type, String[] data)
        {
            return GetDataObjectFromStringArray(null, type, data);
        } //  public static Object GetDataObjectFromStringArray(Type type, String[] data)

        /// <summary>
        /// Generates a data structure from an array listing of values
        /// </summary>
        /// 
        /// <param name="type">
        /// the desired data structure type
        /// </param>
        /// 
        /// <param name="data">
        /// raw data as a flat list array
        /// </param>
        /// 
        /// <returns>
        /// a data structure with the param data embedded as subsets
        /// </returns>
        public static Object GetDataObjectFromStringArray(AcopLink link, Type type, String[] data)
        {
            if (anchor == null) anchor = new AcopLink();
            AcopTransport.AcopLink alink = (link != null && link.alnk != null) ? link.alnk : anchor.alnk;
            String prot = (link != null) ? link.prot : anchor.prot;
            return alink.GetDataObjectFromStringArray(prot, type, data);
        } //  public static Object GetDataObjectFromStringArray(AcopLink link, Type type, String[] data)

        public static void FillDataObjectFromString(String protocol, Object dataObject, String dataString)
        {
            if (anchor == null) anchor = new AcopLink(); 
            anchor.alnk.FillDataObjectFromString(protocol, dataObject, dataString);
        } //  public static void FillDataObjectFromString(String protocol, Object dataObject, String dataString)

        public void FillDataObjectFromString(String protocol, String dataString)
        {
            // Fills the link's cached output object in place. It does nothing useful before dout
            // has been set.
            FillDataObjectFromString(protocol, dout, dataString);
        } //  public void FillDataObjectFromString(String protocol, String dataString)

        public int GetOutputCompletionLength()
        {
            if (alnk == null) return 0;
            return (alnk.GetLinkCompletionSize());
        }

        public Double GetTimeStamp()
        {
            // Returns 0 when no transport link exists, indistinguishable from a real zero
            // timestamp.
            if (alnk == null) return 0;
            return (alnk.GetLinkTimestamp());
        }

        public int GetDataTag()
        {
            if (alnk == null) return 0;
            return (alnk.GetLinkTag());
        }

        public static AcopTransport.DisplaySettings GetDisplaySettings(String protocol, String address, String property)
        {
            if (anchor == null) anchor = new AcopLink();
            if (anchor.alnk == null) return null;
            return (anchor.alnk.GetDisplaySettings(protocol, address, property));
        }

        public Double[] GetOutputXAxis()
        {
            if (alnk == null)  return null;
            return (alnk.GetXAxis());
        }

        public Double[] GetOutputYAxis()
        {
            if (alnk == null) return null;
            return (alnk.GetYAxis());
        }

        public String[] GetOutputDataAsString()
        {
            if (alnk == null) return null;
            return (alnk.GetDataAsString());
        }

        public Double[] GetOutputDataAsDouble()
        {
            if (alnk == null) return null;
            return (alnk.GetDataAsNumber());
        }

        public int[] GetOutputDataAsInteger()
        {
            if (alnk == null) return null;
            return (alnk.GetDataAsInteger());
        }

        public String[] GetOutputChannelNames()
        {
            if (alnk == null) return null;
            // An uninitialized transport link is replaced by the factory's link for this key. If
            // the factory has none, the request is delegated to another registered, initialized
            // link of the same control, and this link keeps its own transport link.
            if (!alnk.IsInitialized())
            {
                AcopTransport.AcopLink flnk = AcopTransport.AcopLinkFactory.GetAcopLink(linkKey);
                if (flnk != null) alnk = flnk;
                else
                {
                    AcopLink lnk = AcopLink.GetAcopLink(GetAcopControl());
                    if (lnk != null) return lnk.GetOutputChannelNames();
                }
            }
            // Channel names are fetched once and cached for the life of this wrapper.
            if (channelNames != null) return channelNames; // generate String array only once!
            if (alnk == null) return null;
            channelNames = alnk.GetChannelNames();
            return channelNames;
        }

        /// <summary>
        /// overloaded link without output data structure - genrally used to acquire images or JPGs etc.
        /// </summary>
        /// 
        /// <returns>
        /// the link return status
        /// </returns>
        public int Attach()
        {
            // Uses the default interval. Reference is null, so an ordinary monitor is started
            // rather than a trace.
            return Attach(null, null, 0, defaultInterval, null);
        } //  public int Attach()

        /// <summary>
        /// overloaded link with output data structure to receive monitored data
        /// </summary>
        /// 
        /// <param name="DataOut">
        /// the output data structure to be filled when monitored update events occur
        /// </param>
        /// 
        /// <returns>
        /// the link return status
        /// </returns>
        public int Attach(object DataOut)
        {
            return Attach(DataOut, null, 0, defaultInterval, null);
        } //  public int Attach(object DataOut)

        /// <summary>
        /// overloaded link with output data structure and a list of flags to modify the system behaviour
        /// </summary>
        /// <param name="DataOut">the output data structure to be filled when monitored update events occur</param>
        /// <param name="Flags">a 32bit integer list of flags determining the system's behaviour</param>
        public int Attach(object DataOut, int Flags)
        {
            return Attach(DataOut, null, Flags, defaultInterval, null);
        } //  public int Attach(object DataOut, int Flags)

        public int Detach()
        {
            // Detach order: mark idle, drop the table entry, flag the control's cache stale, then
            // detach the transport.
            if (alnk == null) throw new Exception("link target does not exist or is not yet initialized");
            lid = -1; // set this as link not busy
            // The tables are changed under their lock, as other threads and the finalizer use them.
            lock (lnkTbl)
            {
            String key = GetConnectionKey();
            if (key != null)
            {
                if (lnkTbl.ContainsKey(key) && lnkTbl[key] == this) takenFromTable = true;
                lnkTbl.Remove(key);
            }
            markAsStale(this);
            // Result unused. This call rebuilds the control's cached link list, and this link no
            // longer qualifies because lid is now -1.
            GetAcopLinkTable(GetAcopControl()).Contains(this);
            }
            return (alnk.Detach());
        } //  public int Detach()

        public int Detach(AcopTraceParameters param)
        {
            if (alnk == null) throw new Exception("link target does not exist or is not yet initialized");
            if (param != null)
            {
                // A trace started through Attach with AcopTraceParameters must be stopped before
                // the normal detach.
                alnk.StopMonitorTrace();
            }
            return (Detach());
        } //  public int Detach(AcopTraceParameters param)

        /// <summary>
        /// overloaded standard link
        /// </summary>
        public int Execute()
        {
            return Execute(null, null, 0, defaultInterval);
        } //  public int Execute()

        /// <summary>
        /// overloaded standard link
        /// </summary>
        /// <param name="DataOut">the output data structure to be overwritten (entirely) for each update event</param>
        public int Execute(object DataOut)
        {
            return Execute(DataOut, null, 0, defaultInterval);
        } //  public int Execute(object DataOut)

        /// <summary>
        /// overloaded standard link
        /// </summary>
        public int Execute(object DataOut, int Flags)
        {
            return Execute(DataOut, null, Flags, defaultInterval);
        } //  public int Execute(object DataOut, int Flags)

        /// <summary>
        /// Synchronous TRANSPORT link with input data embedded in output link
        /// </summary>
        /// <param name="DataOut">the output data structure to be overwritten (entirely) for each update event</param>
        /// <param name="DataIn">input data value(s) to be merged with the DataOut structure</param>
        public int Execute(object DataOut, object DataIn, int Flags)
        {
            return Execute(DataOut, DataIn, Flags, defaultInterval);
        } //  public int Execute(object DataOut, object DataIn, int Flags)

        /// <summary>
        /// Synchronous TRANSPORT link with input data embedded in output link
        /// </summary>
        /// <param name="DataOut">the output data structure to be overwritten (entirely) for each update event</param>
        /// <param name="DataIn">input data value(s) to be merged with the DataOut structure</param>
        /// <param name="timeout">the link timeout</param>
        public int Execute(object DataOut, object DataIn, int Flags, int timeout)
        {
            if (alnk == null) throw new Exception("link target does not exist or is not yet initialized");
            dout = DataOut;
            din = DataIn;
            flgs |= Flags;
            intvl = timeout;
            cbref = null;
            // The connection is re-established from the current protocol, address and property on
            // every call, so address changes take effect here.
            alnk.GetConnection(prot, addr, prop, dout, din, flgs, thisAcop);
            alnk.SetAcopControlLink(this);
            // The status is stored so that GetStatus still reports it when alnk is absent.
            return (sts = alnk.Execute(Flags, timeout));
        } //  public int Execute(object DataOut, object DataIn, int Flags, int timeout)

        /// <summary>
        /// Synchronous (blocking) TRANSPORT link with input data written to the output link at specified offsets
        /// </summary>
        /// <param name="DataOut">the output data structure to be replace at the specified by offset and length</param>
        /// <param name="Offset">the alignment start index</param>
        /// <param name="Length">the alignment length</param>
        /// <param name="DataIn">input data value(s) to be merged with the DataOut structure</param>
        /// <param name="timeout">the link timeout</param>
        public int Execute(object DataOut, int Offset, int Length, object DataIn, int Flags, int timeout)
        {
            if (alnk == null) throw new Exception("link target does not exist or is not yet initialized");
            dout = DataOut;
            din = DataIn;
            flgs |= Flags;
            intvl = timeout;
            cbref = null;
            alnk.GetConnection(prot, addr, prop, dout, Offset, Length, din, flgs, thisAcop);
            alnk.SetAcopControlLink(this);
            // Unlike the other Execute, this overload does not store the result in sts.
            return (alnk.Execute(Flags, timeout));
        } //  public int Execute(object DataOut, int Offset, int Length, object DataIn, int Flags, int timeout)
        /////////////////////////////////////////////////////////////////////// Standard Links End /////////////////////////////////////////////////////////////////////////

        //////////////////////////////////////////////////////////////////////// Event Links Start ///////////////////////////////////////////////////////////////
        /// <summary>
        /// Asynchronous (non-blocking) TRANSPORT Monitor (Event) link
        /// </summary>
        /// <param name="DataOut">the output data structure to be overwritten (entirely) for each update event</param>
        /// <param name="DataIn">input data value(s) to be merged with the DataOut structure</param>
        public int Attach(object DataOut, object DataIn, int Flags, int interval, Object reference)
        {
            if (alnk == null) throw new Exception("link target does not exist or is not yet initialized");
            dout = DataOut;
            din = DataIn;
            flgs |= Flags;
            if (interval > 0) intvl = interval;
            alnk.GetConnection(prot, addr, prop, dout, din, flgs, thisAcop);
            alnk.SetAcopControlLink(this);
            // Trace parameters select a trace monitor and are not kept as the callback reference.
            // Any other reference object is handed back through GetCallbackReference.
            if (reference is AcopTraceParameters) 
            {
                AcopTraceParameters param = (AcopTraceParameters)reference;
                lid = alnk.MonitorTrace(param.IsTriggeredUpdates, intvl, thisCallback);
                cbref = null;
            }
            else 
            {
                cbref = reference;
                // The returned link id marks this link attached when it is zero or more. A
                // negative value leaves it idle and out of the per-control list.
                lid = alnk.Attach(flgs, intvl, alnk, thisCallback);
            }
            // An attached link that Detach took out of the table goes back in it, and its
            // control's cached list is rebuilt on the next read.
            if (lid >= 0 && takenFromTable) { takenFromTable = false; AddAcopLink(linkKey, this); }
            if (lid >= 0) lock (lnkTbl) markAsStale(this);
            return lid;
        } //  public int Attach(object DataOut, object DataIn, int Flags, int interval, Object reference)

        public int Attach(object DataOut, int Offset, int Length, object DataIn, int Flags, int interval, Object reference)
        {
            if (alnk == null) throw new Exception("link target does not exist or is not yet initialized");
            dout = DataOut;
            din = DataIn;
            flgs |= Flags;
            if (interval > 0) intvl = interval;
            cbref = reference;
            alnk.GetConnection(prot, addr, prop, dout, Offset, Length, din, flgs, thisAcop);
            alnk.SetAcopControlLink(this);
            lid = alnk.Attach(flgs, intvl, alnk, thisCallback);
            if (lid >= 0 && takenFromTable) { takenFromTable = false; AddAcopLink(linkKey, this); }
            if (lid >= 0) lock (lnkTbl) markAsStale(this);
            return lid;
        } //  public int Attach(object DataOut, int Offset, int Length, object DataIn, int Flags, int interval, Object reference)

        public int GetHistoryPoints(Double[][] data, ref int Length, Double StartTime, Double StopTime, int Flags, int timeout)
        {
            if (alnk == null) throw new Exception("link target does not exist or is not yet initialized");
            // Reuses the stored output and input objects and flags from the last Execute or
            // Attach.
            alnk.GetConnection(prot, addr, prop, dout, din, flgs, thisAcop);
            return (alnk.GetHistoryPoints(data, ref Length, StartTime, StopTime, Flags, timeout));
        }

        public int GetImage(ref Bitmap bt, ref String header)
        {
            if (alnk == null) throw new Exception("link target does nor exist or is not yet initialized");
            return (alnk.GetImage(ref bt, ref header));
        }

        public int GetTraceData(ref AcopTrace tData)
        {
            if (alnk == null) throw new Exception("link target does nor exist or is not yet initialized");
            return (alnk.GetTraceData(ref tData));
        }
        //////////////////////////////////////////////////////////////////////// Event Links End /////////////////////////////////////////////////////////////////////////

        public int GetLinkFlags()
        {
            if (alnk == null) throw new Exception("link target does not exist or is not yet initialized");
            return (alnk.GetFlags());
        }

        public void SetConnectionAddress(String address, String property)
        {
            SetConnectionAddress(null, address, property);
        }

        public void SetConnectionAddress(String address)
        {
            SetConnectionAddress(null, address, null);
        }

        public void SetConnectionAddress(String protocol, String address, String property)
        {
            if (address == null) throw new Exception("the 'address' parameter cannot be empty!");
            // A "//prot/addr" form carries its own protocol. For example "//proto/ctx/dev" gives
            // protocol "proto" and address "/ctx/dev", keeping the leading slash. An explicit
            // protocol argument wins over the embedded one.
            if (address.StartsWith("//"))
            {
                String laddr = address.Substring(2);
                int ix = laddr.IndexOf('/');
                if (ix < 0) throw new Exception("the 'address' parameter specifies a protocol but no address!");
                String lprot = laddr.Substring(0, ix);
                if (lprot.Length > 0)
                {
                    if (protocol == null || protocol.Length == 0) protocol = lprot;
                }
                // ix points at the slash, so this substring is never empty. The following length
                // check cannot fire.
                address = laddr.Substring(ix);
                if (address.Length == 0) throw new Exception("the 'address' parameter specifies a protocol but no address!");
            }
            if (protocol != null) SetProtocol(protocol);
            addr = address;
            // A null property keeps the previous property, so SetConnectionAddress(address)
            // changes only the address.
            if (property != null) prop = property;
        }

        /// <summary>
        /// Attempts to explicitely lock a restricted access on specified address
        /// </summary>
        /// <param name="address">the address this procedure is supposed to lock (exclusively)</param>
        public int LockAccess(String address)
        {
            if (alnk != null) return alnk.LockAccess(address);
            return -1;
        } //  public int LockAccess(String address)

        /// <summary>
        /// Attempts to release a restricted access on specified address
        /// </summary>
        /// <param name="address">the address this procedure is supposed to unlock</param>
        public int UnlockAccess(String address)
        {
            if (alnk != null) return alnk.UnlockAccess(address);
            return -1;
        } //  public int UnlockAccess(String address)

        public static AcopLink[] GetAcopLinkTable()
        {
            lock (lnkTbl)
            {
                return (lnkTbl.Values.ToArray());
            }
        } // public static AcopLink[] GetAcopLinkTable()

        public static AcopLink[] GetAcopLinkTable(Component target)
        {
            lock (lnkTbl)
            {
                if (target == null)
                {
                    // lnkTbl is a readonly-initialized static and is never set to null in this
                    // code, so this branch is not reached.
                    if (lnkTbl == null) return null;
                    return (lnkTbl.Values.ToArray());
                }
                AcopLink[] lnks = null;
                // The cache is used only when nothing is stale for this control and it holds at
                // least one link. An empty cached list always triggers a rebuild.
                if (!isLinkTableStale(target) && lstTbl.TryGetValue(target, out lnks) && lnks.Length > 0)
                {
                    return lnks;
                }
                AcopLink[] selectedlnks = lnkTbl.Values.ToArray();
                // ToArray never returns null, so this branch is not reached.
                if (selectedlnks == null) lnks = new AcopLink[1];
                else
                {
                    lnks = new AcopLink[selectedlnks.GetLength(0)];
                    int cnt = 0;
                    foreach (AcopLink lnk in selectedlnks)
                        if (lnk.thisAcop == target && lnk.lid >= 0) lnks[cnt++] = lnk;
                    Array.Resize(ref lnks, cnt);
                }
                Array.Sort(lnks, (a1, a2) => a1.orderedId.CompareTo(a2.orderedId));
                AcopLink[] prevlnks = null;
                if (lstTbl.TryGetValue(target, out prevlnks))
                {
                    // If the same links are present, the previous array instance is returned so
                    // callers can compare by reference. The fresh, sorted array is discarded.
                    bool foundDifference = (lnks.Count() != prevlnks.Count());
                    if (!foundDifference)
                        foreach (AcopLink lnk in prevlnks)
                            if (!lnks.Contains(lnk))
                            {
                                foundDifference = true; break;
                            }
                    if (!foundDifference) return prevlnks;
                }
                if (lstTbl.ContainsKey(target)) lstTbl.Remove(target);
                lstTbl.Add(target, lnks);
                // Once this control is refreshed, the global stale flag is recomputed from every
                // control's flag.
                if (lstStale.ContainsKey(target)) lstStale[target] = false;
                bool stale = false;
                foreach (bool b in lstStale.Values)
                    if (b)
                    {
                        stale = true;
                        break;
                    }
                lnkTblStale = stale;
                return (lnks);
            }
        } // public static AcopLink[] GetAcopLinkTable(Component target)

        public static AcopLink GetAcopLink(String key)
        {
            lock (lnkTbl)
            {
                if (key == null) return null;
                if (lnkTbl.ContainsKey(key)) return (lnkTbl[key]);
            }
            return null;
        } // public static AcopLink GetAcopLink(String key)

        public static AcopLink GetAcopLink(Object acop)
        {
            if (acop == null) return null;
            // Matching is by the control's hash code as a prefix, then by the control itself, as
            // one code can be a prefix of another (for example "12" of "123").
            String hashKey = (acop.GetHashCode().ToString());
            lock (lnkTbl)
            {
                String[] keys = lnkTbl.Keys.ToArray();
                foreach (String key in keys)
                    if (key.StartsWith(hashKey) && lnkTbl[key].thisAcop == acop
                        && lnkTbl[key].alnk != null
                        && !lnkTbl[key].alnk.ToString().StartsWith("unitialized")) return lnkTbl[key];
            }
            return null;
        } // public static AcopLink GetAcopLink(Object acop)

        public static AcopLink[] GetAcopLinks(Object acop)
        {
            if (acop == null) return null;
            String hashKey = (acop.GetHashCode().ToString());
            lock (lnkTbl)
            {
                List<AcopLink> lnks = new List<AcopLink>();
                String[] keys = lnkTbl.Keys.ToArray();
                foreach (String key in keys)
                    if (key.StartsWith(hashKey) && lnkTbl[key].thisAcop == acop
                        && lnkTbl[key].alnk != null
                        && !lnkTbl[key].alnk.ToString().StartsWith("unitialized")) 
                        lnks.Add(lnkTbl[key]);
                return (lnks.ToArray());
            }
        } // public static AcopLink[] GetAcopLinks(Object acop)

        static Boolean isLinkTableStale(Component acop)
        {
            if (!lnkTblStale) return false;
            if (acop == null) return false;
            if (!lstStale.ContainsKey(acop)) return false;
            return (lstStale[acop]);
        } //  static Boolean isLinkTableStale(Component acop)

        static void markAsStale(AcopLink lnk)
        {
            lnkTblStale = true;
            Component acop = lnk.GetAcopControl();
            if (acop == null) return;
            if (!lstStale.ContainsKey(acop)) lstStale.Add(acop, true);
            else lstStale[acop] = true;
        } //  static void markAsStale(AcopLink lnk)

        public static void AddAcopLink(String key, AcopLink lnk)
        {
            lock (lnkTbl)
            {
                // An existing key is kept and the new link is dropped silently.
                if (lnkTbl.ContainsKey(key)) return;
                lnkTbl.Add(key, lnk);
                markAsStale(lnk);
            }
        } // public static void AddAcopLink(String key, AcopLink lnk)

        public static void RmvAcopLink(String key)
        {
            if (key == null) return;
            lock (lnkTbl)
            {
                if (lnkTbl.ContainsKey(key))
                {
                    markAsStale(lnkTbl[key]);
                    lnkTbl.Remove(key);
                }
            }
        } // public static void RmvAcopLink(String key)


        public static void ClearAcopLinkTable()
        {
            lock (lnkTbl)
            {
                // A snapshot array is iterated because Detach removes entries from lnkTbl.
                foreach (AcopLink lnk in lnkTbl.Values.ToArray())
                    lnk.Detach();
                // Runs after every Detach. Detach throws when a link has no alnk, and that
                // exception leaves the table uncleared.
                lnkTbl.Clear(); // drop all links
            }
        } // public static void ClearAcopLinkTable()

        public static void ClearAcopLinkTable(Component target)
        {
            lock (lnkTbl)
            {
                Dictionary<String, AcopLink> selectedlnks = new Dictionary<string, AcopLink>();
                foreach (AcopLink lnk in lnkTbl.Values)
                    if (lnk.GetAcopControl() == target) selectedlnks.Add(lnk.GetConnectionKey(), lnk);
                foreach (AcopLink lnk in selectedlnks.Values)
                    lnk.Detach();
                return;
            }
        } // public static void ClearAcopLinkTable(Component target)

        public String GetConnectionKey()
        {
            return linkKey;
        }

        public void SetConnectionKey(String key)
        {
            linkKey = key;
        }

        public String MakeConnectionKey(String Protocol, String Address, String Property, Object DataOut, Object DataIn, int Flags)
        {
            String thatKey = AcopTransport.AcopLink.MakeConnectionKey(Protocol, Address, Property, DataOut, DataIn, Flags, thisAcop);
            // The control's hash code is prefixed so that GetAcopLink(Object) and GetAcopLinks can
            // find the key by control. thisAcop must be set first.
            linkKey = (thisAcop.GetHashCode().ToString() + thatKey);
            return (linkKey);
        }

        public static void RmvAcopLink(String protocol, String address, String property, Object acop)
        {
            // Builds the key without the hash-code prefix and without data objects or flags, so it
            // only removes entries stored under exactly that transport key.
            RmvAcopLink(AcopTransport.AcopLink.MakeConnectionKey(protocol, address, property, null, null, 0, acop));
        }

        /// <summary>
        /// generates an acop link that is registered in the link table
        /// </summary>
        public static AcopLink GetAcopLink(String protocol, String address, String property, Object acop)
        {
            return GetAcopLink(protocol, address, property, acop, true);
        }
        /// <summary>
        /// generates a acop link that is may be simple for calculation or some other purpose
        /// that doesnt require a table entry
        /// </summary>
        public static AcopLink GetAcopLink(String protocol, String address, String property, Object acop, bool isTableEntry)
        {
            String thatKey = AcopTransport.AcopLink.MakeConnectionKey(protocol, address, property, null, null, 0, acop);
            AcopLink link = GetAcopLink(thatKey);
            bool generateNewLink = (link == null);
            // An existing link whose transport is uninitialized is replaced by reuse or by a new
            // link.
            if (link != null && link.alnk != null && link.alnk.ToString().StartsWith("unitialized")) generateNewLink = true;
            if (generateNewLink)
            {
                AcopLink[] lnks = GetAcopLinks(acop); // check if there is any existing address and property and reuse
                if (lnks != null && lnks.Length > 0)
                    foreach (AcopLink lnk in lnks)
                        if ((
                             (String.Equals(lnk.addr, address, StringComparison.CurrentCultureIgnoreCase) && String.Equals(lnk.prop, property, StringComparison.CurrentCultureIgnoreCase))
                          ) && lnk.lid < 0) // also check if the link is not busy
                        {
                            link = lnk; break;
                        }
            }
            if (link == null)
            {
                // A null key from the transport means the address could not be keyed, so no link
                // is made.
                if (thatKey == null) return null;
                link = new AcopLink(protocol);
                link.SetConnectionAddress(protocol, address, property);
                link.SetConnectionKey(thatKey);
                link.SetAcopControl((Component)acop);
                
                // With isTableEntry false the link is unregistered. It is not found by key lookups
                // or listed for its control.
                if (isTableEntry) AddAcopLink(thatKey, link);            
            }
            return link;
        }

        public static AcopLink GetAcopLink(String protocol, String address, String property, Object dataOut, Object dataIn, int flags, Object acop)
        {
            String thatKey = AcopTransport.AcopLink.MakeConnectionKey(protocol, address, property, dataOut, dataIn, flags, acop);
            AcopLink link = GetAcopLink(thatKey);
            if (link == null)
            {
                if (thatKey == null) return null;
                link = new AcopLink(protocol);
                link.SetConnectionAddress(protocol, address, property);
                link.SetConnectionKey(thatKey);
                link.SetAcopControl((Component)acop);
                AddAcopLink(thatKey, link);
            }
            return link;
        }

        /// <summary>
        /// standard link constructor
        /// </summary>
        public AcopLink() : this(null)
        {
        } //  public AcopLink()

        /// <summary>
        /// terminates the link, if any still open
        /// </summary>
        ~AcopLink()
        {
            // The finalizer runs on the finalizer thread and touches the static tables through
            // Detach, under the lnkTbl lock.
            if (alnk != null) if (!alnk.IsDetached()) Detach();
        } //  ~AcopLink()

        public AcopLink(String protocol)
        {
            try
            {
                if (alnk == null) alnk = new AcopTransport.AcopLink();
                // A null protocol takes the transport's connection protocol as the default.
                SetProtocol(protocol == null ? alnk.GetConnectionProtocol() : protocol); // default protocol
                intvl = alnk.GetConnectionInterval(); // default interval
                thisCallback = new acopCallback(this);
                // The first link constructed becomes the shared anchor used by all static helpers.
                if (anchor == null) anchor = this;
                this.orderedId = ++AcopLink.orderedRefCounter;
            }
            catch (System.Exception )
            {
            }
        } //  public AcopLink(String protocol)


    } // public class AcopLink
} // namespace AcopControl
