namespace AcopTransport
{
   /// <summary>
   /// Called by a plug-in whenever new data or a new status has arrived for a monitored link.
   /// </summary>
   public interface AcopLinkCallback
   {
      void callback(AcopConnection lnk);
   } // public interface AcopLinkCallback
}
