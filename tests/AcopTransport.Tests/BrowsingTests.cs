/*
 * Checks the static side of AcopLink: which plug-in the settings file makes the default, the
 * browsing lists the STARS home directory yields, and how an unknown protocol is answered. The
 * expected values come from the stars_home copy that StarsFixture points STARS_HOME at, so
 * changing those files changes these tests.
 */
using System;
using AcopTransport;
using Xunit;

namespace AcopControl.Tests
{
   /// <summary>
   /// Plug-in loading, address browsing, data objects and display settings, through
   /// AcopControl.AcopLink with the STARS plug-in loaded from the settings file.
   /// </summary>
   [Collection("STARS")]
   public class BrowsingTests
   {
      [Fact]
      public void SettingsFileLoadsTheStarsPluginAsTheDefault()
      {
         Assert.Contains("STARS", AcopLink.GetProtocolList());
         Assert.Equal("STARS", AcopLink.GetDefaultProtocol());
         Assert.Equal("STARS", new AcopLink().GetProtocol());
         Assert.True(AcopLink.GetAddrBrowsing());
      }

      [Fact]
      public void BrowsingListsWhatStarsHomeAndThePluginHold()
      {
         Assert.Equal(new[] { "Gui" }, AcopLink.GetContextList("STARS"));
         Assert.Equal(new[] { "Stars" }, AcopLink.GetSubSystemList("STARS", "Gui"));
         Assert.Equal(new[] { "localhost:6057" }, AcopLink.GetServerList("STARS", "Gui", "Stars"));
         Assert.Equal(new[] { "StarsDevice" }, AcopLink.GetDeviceList("STARS", "Gui", "Stars", "localhost:6057", null));
         Assert.Contains("GetValue @GetValue _ChangedValue", AcopLink.GetPropertyList("STARS", "Gui", "Stars", "localhost:6057", "Io:Bpm:0"));
         Assert.Equal("Host : Port", AcopLink.GetBrowsingHierarchy("STARS")[2]);
         Assert.Equal("localhost:6057", AcopLink.GetDefaultServer("STARS"));
         Assert.Equal("StarsDevice", AcopLink.GetDefaultDevice("STARS"));
         Assert.Equal(-1, AcopLink.GetFlagsList("STARS")["NONE"]);
         Assert.False(AcopLink.HasDeviceQueryPrecedence("STARS", "Gui", "Stars", "localhost:6057"));
         // The subsystem takes no part in the address: context, server and device give
         // "/Gui/localhost:6057/Io:Bpm:0", and the host address below is the same address without
         // the device.
         Assert.Equal("/Gui/localhost:6057/Io:Bpm:0", AcopLink.GetConnectionAddress("STARS", "Gui", "Stars", "localhost:6057", "Io:Bpm:0"));
         Assert.Equal("/Gui/localhost:6057", AcopLink.GetConnectionHostAddress("STARS", "/Gui/localhost:6057/Io:Bpm:0", "GetValue"));
      }

      [Fact]
      public void UnknownProtocolGivesUnavailable()
      {
         // An unknown protocol gives "<unavailable>" lists and a null flags list, whereas asking
         // for its default server throws an Exception whose message names the protocol.
         Assert.Equal(new[] { "<unavailable>" }, AcopLink.GetContextList("NOSUCH"));
         Assert.Equal(new[] { "<unavailable>" }, AcopLink.GetServerList("NOSUCH", "Gui", "Stars"));
         Assert.Null(AcopLink.GetFlagsList("NOSUCH"));
         Exception e = Assert.Throws<Exception>(() => AcopLink.GetDefaultServer("NOSUCH"));
         Assert.Contains("NOSUCH", e.Message);
      }

      [Fact]
      public void DataObjectsComeFromThePlugin()
      {
         // The ":Double[4]" suffix of the property gives a zeroed array of four doubles.
         Assert.Equal(new double[4], AcopLink.GetOutputDataObject("/Gui/localhost:6057/Io:Bpm:0", "GetValue:Double[4]"));
         Assert.Equal(new double[] { 1, 2.5 }, AcopLink.GetDataObjectFromStringArray(typeof(double), new[] { "1", "2.5" }));
         // A single string is handed back as the string itself, not as a double.
         Assert.Equal("7", AcopLink.GetDataObjectFromString(typeof(double), "7"));
         double[] filled = new double[3];
         // Filling from one value sets every element, so all three slots become 7.
         AcopLink.FillDataObjectFromString("STARS", filled, "7");
         Assert.Equal(new double[] { 7, 7, 7 }, filled);
      }

      [Fact]
      public void DisplaySettingsSpanZeroToHundred()
      {
         DisplaySettings settings = AcopLink.GetDisplaySettings("STARS", "/Gui/localhost:6057/Io:Bpm:0", "GetValue");
         Assert.Equal(0, settings.GetYMinimum());
         Assert.Equal(100, settings.GetYMaximum());
         Assert.False(settings.SettingsStale());
      }
   }
}
