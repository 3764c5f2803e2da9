using System;
using System.IO;
using STARS;
using Xunit;

namespace AcopControl.Tests
{
   /// <summary>
   /// Points STARS_HOME at the copy of stubs/stars_home beside the tests, starts the stand-in
   /// server on a free loopback port and lets the first link read the settings, as a program
   /// would on its start.
   /// </summary>
   public class StarsFixture : IDisposable
   {
      private StarsServer server = new StarsServer(0);

      public StarsFixture()
      {
         Environment.SetEnvironmentVariable("STARS_HOME", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stars_home"));
         server.Start();
         AcopControl.AcopLink.GetProtocolList();
      }

      public String Address(String device)
      {
         return "/Gui/localhost:" + server.GetPort() + "/" + device;
      }

      public void Dispose()
      {
         server.Stop();
      }
   } // public class StarsFixture

   [CollectionDefinition("STARS")]
   public class StarsCollection : ICollectionFixture<StarsFixture>
   {
   }
}
