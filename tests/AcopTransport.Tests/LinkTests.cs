/*
 * Drives AcopLink end to end against StarsServer instances: the shared fixture server for most
 * tests, and private loopback servers where a test needs a second server, a server started late,
 * or a listener that never answers. Each test uses its own device name on the shared server, so
 * the stored values and change events of one test do not reach another. Monitor tests hand each
 * update to the test thread through an AutoResetEvent and wait at most five seconds for it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using STARS;
using Xunit;

namespace AcopControl.Tests
{
   /// <summary>
   /// Links per control, read, write, monitor and their error paths, through AcopControl.AcopLink
   /// against the stand-in server.
   /// </summary>
   [Collection("STARS")]
   public class LinkTests
   {
      /// <summary>
      /// Read links name the request, its reply and the change event, while monitor links leave the
      /// request out.
      /// </summary>
      private const String Reading = "GetValue @GetValue _ChangedValue";
      private const String Monitoring = "@GetValue _ChangedValue";
      /// <summary>
      /// One fixture instance, and so one server, is shared by every test of the STARS collection.
      /// </summary>
      private StarsFixture stars;

      public LinkTests(StarsFixture stars)
      {
         this.stars = stars;
      }

      [Fact]
      public void LinksAreMadeReusedListedAndCleared()
      {
         Component control = new Component();
         String addr = stars.Address("Io:Bpm:3");
         AcopLink first = AcopLink.GetAcopLink("STARS", addr, Monitoring, control);
         AcopLink second = AcopLink.GetAcopLink("STARS", addr, "SetValue _ChangedValue", control);
         Assert.Same(first, AcopLink.GetAcopLink("STARS", addr, Monitoring, control));
         Assert.NotSame(first, second);
         Assert.Equal(0, second.Attach(null, null, 0, 0, null));
         Assert.Equal(0, first.Attach(null, null, 0, 0, null));
         // The table lists first before second even though second attached first; Detach takes a
         // link out of the table, and a new Attach puts it back.
         Assert.Equal(new[] { first, second }, AcopLink.GetAcopLinkTable(control));
         Assert.Equal(0, first.Detach());
         Assert.Equal(new[] { second }, AcopLink.GetAcopLinkTable(control));
         Assert.Equal(0, first.Attach(null, null, 0, 0, null));
         Assert.Equal(new[] { first, second }, AcopLink.GetAcopLinkTable(control));
         // Passing false keeps the link out of the control's table and out of the lookup by
         // connection key, although it attaches like the others.
         AcopLink unlisted = AcopLink.GetAcopLink("STARS", addr, "GetValue _ChangedValue", control, false);
         Assert.Equal(0, unlisted.Attach(null, null, 0, 0, null));
         Assert.Equal(new[] { first, second }, AcopLink.GetAcopLinkTable(control));
         Assert.Null(AcopLink.GetAcopLink(unlisted.GetConnectionKey()));
         Assert.Equal(0, unlisted.Detach());
         Assert.Equal(2, AcopLink.GetAcopLinks(control).Length);
         Assert.Contains(AcopLink.GetAcopLink(control), new[] { first, second });
         // Clearing the table also detaches its links, as IsAttached shows.
         AcopLink.ClearAcopLinkTable(control);
         Assert.Empty(AcopLink.GetAcopLinkTable(control));
         Assert.False(first.IsAttached());
         AcopLink third = AcopLink.GetAcopLink("STARS", addr, Reading, control);
         // After removal, the same arguments make a new link instead of returning the old one.
         AcopLink.RmvAcopLink("STARS", addr, Reading, control);
         Assert.NotSame(third, AcopLink.GetAcopLink("STARS", addr, Reading, control));
      }

      [Fact]
      public void ReadReturnsTheReplyAndFlagsPickOneElement()
      {
         Component control = new Component();
         String addr = stars.Address("Io:Bpm:0");
         AcopLink writer = AcopLink.GetAcopLink("STARS", addr, "SetValue", control);
         Assert.Equal(0, writer.Execute(null, new double[] { 1.5, 2.5, 3.5 }, 0));
         AcopLink reader = AcopLink.GetAcopLink("STARS", addr, Reading, control);
         Assert.Equal(Reading, reader.GetProperty());
         // Flags -1 reads every element into the three-slot buffer.
         Assert.Equal(0, reader.Execute(new double[3], -1));
         Assert.Equal(new double[] { 1.5, 2.5, 3.5 }, reader.GetOutputDataAsDouble());
         Assert.Equal(new[] { "1.5", "2.5", "3.5" }, reader.GetOutputDataAsString());
         // The x axis is the element index, and the y axis holds the values themselves.
         Assert.Equal(new double[] { 0, 1, 2 }, reader.GetOutputXAxis());
         Assert.Equal(new double[] { 1.5, 2.5, 3.5 }, reader.GetOutputYAxis());
         Assert.Equal(0, reader.GetStatus());
         Assert.Equal("success", reader.GetStatusString());
         // Flags 2 picks the element at index 2 of { 1.5, 2.5, 3.5 }, so the output is { 3.5 };
         // with no flags, below, the output is the first element, 1.5.
         Assert.Equal(0, reader.Execute(null, 2));
         Assert.Equal(new double[] { 3.5 }, reader.GetOutputDataAsDouble());
         Assert.Equal(0, reader.Execute(null));
         Assert.Equal(new double[] { 1.5 }, reader.GetOutputDataAsDouble());
      }

      [Fact]
      public void WriteSetsTheValueThatTheNextReadReturns()
      {
         String addr = stars.Address("Io:Bpm:1");
         AcopLink writer = AcopLink.GetAcopLink("STARS", addr, "SetValue _ChangedValue", new Component());
         AcopLink reader = AcopLink.GetAcopLink("STARS", addr, Reading, new Component());
         // Two rounds with different values show that the read follows the latest write instead of
         // repeating an earlier reply.
         for (int value = 7; value <= 8; value++)
         {
            Assert.Equal(0, writer.Execute(null, new double[] { value }, 0));
            Assert.Equal(0, reader.Execute(null, -1));
            Assert.Equal(new double[] { value }, reader.GetOutputDataAsDouble());
         }
      }

      [Fact]
      public void MonitorRaisesOneUpdateForEachChangeUntilDetached()
      {
         String addr = stars.Address("Io:Bpm:2");
         AcopLink writer = AcopLink.GetAcopLink("STARS", addr, "SetValue _ChangedValue", new Component());
         AcopLink reader = AcopLink.GetAcopLink("STARS", addr, Reading, new Component());
         AcopLink monitor = AcopLink.GetAcopLink("STARS", addr, Monitoring, new Component());
         // Setting and then reading a value first means the device already holds one before the
         // monitor attaches.
         writer.Execute(null, new double[] { 1 }, 0);
         reader.Execute(null, -1);
         int updates = 0;
         AutoResetEvent updated = new AutoResetEvent(false);
         // The handler may run on another thread, hence the Interlocked count and the event.
         monitor.acopUpdated += (sender, lnk) => { Interlocked.Increment(ref updates); updated.Set(); };
         Object reference = new Object();
         // The fifth argument comes back unchanged from GetCallbackReference.
         Assert.Equal(0, monitor.Attach(new double[1], null, -1, 100, reference));
         Assert.Same(reference, monitor.GetCallbackReference());
         for (int value = 4; value <= 5; value++)
         {
            writer.Execute(null, new double[] { value, value + 1 }, 0);
            Assert.True(updated.WaitOne(5000));
            Assert.Equal(new double[] { value, value + 1 }, monitor.GetOutputDataAsDouble());
         }
         Assert.Equal(0, monitor.Detach());
         writer.Execute(null, new double[] { 6 }, 0);
         // After Detach, the write of 6 must raise nothing within 500 ms, which leaves exactly one
         // update per change: two.
         Assert.False(updated.WaitOne(500));
         Assert.Equal(2, updates);
      }

      [Fact]
      public void DetachLeavesTheOtherLinksOfItsServerAttached()
      {
         // Port 0 lets each server take a free port, which GetPort reads back.
         StarsServer first = new StarsServer(0), second = new StarsServer(0);
         first.Start();
         second.Start();
         try
         {
            String addr = "/Gui/localhost:" + first.GetPort() + "/Io:Bpm:0";
            AcopLink monitor = AcopLink.GetAcopLink("STARS", addr, Monitoring, new Component());
            AcopLink other = AcopLink.GetAcopLink("STARS", addr, "SetValue _ChangedValue", new Component());
            AcopLink elsewhere = AcopLink.GetAcopLink("STARS", "/Gui/localhost:" + second.GetPort() + "/Io:Bpm:0", Monitoring, new Component());
            AutoResetEvent updated = new AutoResetEvent(false);
            monitor.acopUpdated += (sender, lnk) => updated.Set();
            Assert.Equal(0, monitor.Attach(new double[1], null, -1, 100, null));
            Assert.Equal(0, other.Attach(null, null, 0, 0, null));
            Assert.Equal(0, elsewhere.Attach(null, null, 0, 0, null));
            // Detaching other, which is on the same server as monitor, must not end monitor's
            // updates, while elsewhere keeps a second server attached at the same time.
            Assert.Equal(0, other.Detach());
            // A detached link still executes, and its write is the change that monitor must see.
            Assert.Equal(0, other.Execute(null, new double[] { 1 }, 0));
            Assert.True(updated.WaitOne(5000));
            elsewhere.Detach();
            monitor.Detach();
         }
         finally
         {
            first.Stop();
            second.Stop();
         }
      }

      [Fact]
      public void MonitorOfAUserControlUpdatesOnItsThread()
      {
         String addr = stars.Address("Io:Bpm:5");
         UserControl control = null;
         ManualResetEvent shown = new ManualResetEvent(false);
         // The control must belong to a thread with a message loop, so a form runs on its own STA
         // thread, and shown tells the test when the form has loaded.
         Thread ui = new Thread(() =>
         {
            Form form = new Form();
            control = new UserControl();
            form.Controls.Add(control);
            form.Load += (sender, e) => shown.Set();
            Application.Run(form);
         });
         ui.SetApartmentState(ApartmentState.STA);
         ui.IsBackground = true;
         ui.Start();
         Assert.True(shown.WaitOne(10000));
         AcopLink writer = AcopLink.GetAcopLink("STARS", addr, "SetValue", new Component());
         AcopLink monitor = AcopLink.GetAcopLink("STARS", addr, Monitoring, control);
         Thread updating = null;
         AutoResetEvent updated = new AutoResetEvent(false);
         monitor.acopUpdated += (sender, lnk) => { updating = Thread.CurrentThread; updated.Set(); };
         Assert.Equal(0, monitor.Attach(new double[1], null, -1, 100, null));
         writer.Execute(null, new double[] { 1 }, 0);
         Assert.True(updated.WaitOne(5000));
         // An update of a link owned by a UserControl is raised on the thread that runs the
         // control's form.
         Assert.Same(ui, updating);
         monitor.Detach();
         // Closing goes through Invoke because the form belongs to the ui thread, and closing it
         // ends Application.Run there.
         control.Invoke(new MethodInvoker(() => control.FindForm().Close()));
      }

      [Fact]
      public void TraceMonitorAndOtherCallsReachThePlugin()
      {
         AcopLink link = AcopLink.GetAcopLink("STARS", stars.Address("Io:Bpm:4"), "SetValue", new Component());
         Assert.Null(link.GetOutputChannelNames()); // asked before the first call, the link stays usable
         // The flags given to Execute are kept, and GetLinkFlags reads them back.
         Assert.Equal(0, link.Execute(null, new double[] { 1 }, 2));
         Assert.Equal(2, link.GetLinkFlags());
         AcopTraceParameters param = new AcopTraceParameters();
         // Attaching with trace parameters does not make them the callback reference, which stays
         // null.
         Assert.Equal(0, link.Attach(null, null, 0, 0, param));
         Assert.True(link.IsAttached());
         Assert.Null(link.GetCallbackReference());
         AcopTrace trace = new AcopTrace();
         Assert.Equal(0, link.GetTraceData(ref trace));
         Assert.Equal(0, link.Detach(param));
         Assert.False(link.IsAttached());
         int length = 1;
         // The remaining calls only have to reach the STARS plug-in and return 0, and the getters
         // after them still give zero and null.
         Assert.Equal(0, link.GetHistoryPoints(new double[1][], ref length, 0, 1, 0, 100));
         Bitmap bitmap = null;
         String header = null;
         Assert.Equal(0, link.GetImage(ref bitmap, ref header));
         Assert.Equal(0, link.LockAccess(link.GetAddress()));
         Assert.Equal(0, link.UnlockAccess(link.GetAddress()));
         Assert.Equal(0, link.GetTimeStamp());
         Assert.Equal(0, link.GetDataTag());
         Assert.Equal(0, link.GetOutputCompletionLength());
         Assert.Null(link.GetOutputChannelNames());
      }

      [Fact]
      public void DeviceErrorReplyAndEmptyAddressAreErrors()
      {
         AcopLink link = AcopLink.GetAcopLink("STARS", stars.Address("Io:Bpm:9"), Reading, new Component());
         // Io:Bpm:9 is never set, so the server answers with an Er: reply, and the status string
         // is the text after "Er:", leading space included.
         Assert.Equal(-1, link.Execute(null, -1));
         Assert.Equal(-1, link.GetStatus());
         Assert.Equal(" Value of Io:Bpm:9 is not set", link.GetStatusString());
         // An empty address makes no link at all, and setting a null address on a bare link
         // throws.
         Assert.Null(AcopLink.GetAcopLink("STARS", "", Reading, new Component()));
         Exception e = Assert.Throws<Exception>(() => new AcopLink("STARS").SetConnectionAddress(null));
         Assert.Equal("the 'address' parameter cannot be empty!", e.Message);
      }

      [Fact]
      public void ServerDownAtTheFirstCallIsReachedOnceItIsUp()
      {
         // Stopping the probe frees the port again, so nothing listens there when the writer first
         // tries it.
         TcpListener probe = new TcpListener(IPAddress.Loopback, 0); // finds a free port
         probe.Start();
         int port = ((IPEndPoint)probe.LocalEndpoint).Port;
         probe.Stop();
         String addr = "/Gui/localhost:" + port + "/Io:Bpm:0";
         AcopLink writer = AcopLink.GetAcopLink("STARS", addr, "SetValue", new Component());
         // With nothing listening, the write fails with a status that names the host and port.
         Assert.Equal(-1, writer.Execute(null, new double[] { 1 }, 0));
         Assert.Equal("cannot connect to STARS server localhost:" + port, writer.GetStatusString());
         StarsServer server = new StarsServer(port);
         server.Start();
         try
         {
            // The same writer connects on its next call once the server is up, and the reader then
            // finds the value 2.
            Assert.Equal(0, writer.Execute(null, new double[] { 2 }, 0));
            AcopLink reader = AcopLink.GetAcopLink("STARS", addr, Reading, new Component());
            Assert.Equal(0, reader.Execute(null, -1));
            Assert.Equal(new double[] { 2 }, reader.GetOutputDataAsDouble());
         }
         finally
         {
            server.Stop();
         }
      }

      [Fact]
      public void ReadWithNoReplyTimesOut()
      {
         TcpListener silent = new TcpListener(IPAddress.Loopback, 0); // takes the connection, never answers
         silent.Start();
         try
         {
            int port = ((IPEndPoint)silent.LocalEndpoint).Port;
            AcopLink link = AcopLink.GetAcopLink("STARS", "/Gui/localhost:" + port + "/Io:Bpm:0", Reading, new Component());
            // The connection succeeds, so the failure comes from the missing reply and not from a
            // refused connection.
            Assert.Equal(-1, link.Execute(null, -1));
            Assert.Equal("timed out waiting for response", link.GetStatusString());
         }
         finally
         {
            silent.Stop();
         }
      }
   }
}
