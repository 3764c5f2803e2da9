/*
 * Sets out what a transport protocol plug-in must give AcopControl.AcopLink: the set-up of one
 * call, the link operations, reading back status and data, and address browsing for its protocol.
 * Link operations return an int status and leave their results in the plug-in, where the status
 * and data getters read them afterwards. Monitoring runs the other way: Attach and MonitorTrace
 * take an AcopLinkCallback, through which the plug-in reports each new reading or status. Browsing
 * narrows an address step by step from context to subsystem, server, device and property, each
 * list taking the choices made before it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using AcopControl;

namespace AcopTransport
{
   /// <summary>
   /// A transport protocol plug-in. The transport link makes one instance of it per link and hands
   /// itself over with SetAcopLink before any other call.
   /// </summary>
   public interface AcopPlugin
   {
      void SetAcopLink(AcopLink acopLink);
      String GetConnectionProtocol();
      /// <summary>
      /// Fixes the address, the property, the output buffer with its offset and length, the input
      /// data and the flags for the link calls that follow.
      /// </summary>
      void SetConnectionParameters(String Address, String Property, Object DataOut, int offset, int length, Object DataIn, int Flags, Object acop);

      // links
      int Execute(int Flags, int timeout);
      int Attach(int Flags, int interval, Object reference, AcopLinkCallback cb);
      int Detach();
      int MonitorTrace(bool scheduled, int interval, AcopLinkCallback cb);
      void StopMonitorTrace();
      /// <summary>
      /// length comes in by reference, so the plug-in can change it to the number of points it put
      /// into data.
      /// </summary>
      int GetHistoryPoints(double[][] data, ref int length, double StartTime, double StopTime, int Flags, int timeout);
      int GetImage(ref Bitmap bt, ref String header);
      int GetTraceData(ref AcopTrace tdata);
      int LockAccess(String Address);
      int UnlockAccess(String Address);

      // status and data
      int GetLinkStatus();
      String GetLinkStatusString();
      bool HasLinkStatusChanged();
      void SetLinkStatus(int value);
      void SetLinkStatusString(String sts);
      String[] GetDataAsString();
      double[] GetDataAsNumber();
      int[] GetDataAsInteger();
      double[] GetXAxis();
      double[] GetYAxis();
      String[] GetChannelNames();
      int GetLinkCompletionSize();
      double GetLinkTimestamp();
      int GetLinkTag();
      Object GetOutputDataObject(String Address, String Property);
      Object GetOutputDataObject(String Address, String Property, Object Reference, int Capacity);
      Object GetDataObjectFromString(Type type, String data);
      Object GetDataObjectFromStringArray(Type type, String[] data);
      void FillDataObjectFromString(Object src, String data);
      DisplaySettings GetDisplaySettings(String Address, String Property);

      // address browsing
      String[] GetContextList();
      String[] GetSubSystemList(String context);
      String[] GetServerList(String context, String subsystem);
      String[] GetDeviceList(String context, String subsystem, String server, String property);
      String[] GetPropertyList(String context, String subsystem, String server, String device);
      String[] GetBrowsingHierarchy();
      String GetDefaultContext();
      String GetDefaultServer();
      String GetDefaultDevice();
      String GetDefaultProperty();
      IDictionary<String, int> GetFlagsList();
      bool HasPropertyQueryPrecedence(String context, String subsystem, String server);
      bool HasDeviceQueryPrecedence(String context, String subsystem, String server);
      String GetConnectionAddress(String Context, String Subsystem, String Server, String Device);
      String GetConnectionHostAddress(String Address, String Property);
   } // public interface AcopPlugin
}
