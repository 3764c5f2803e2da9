namespace AcopTransport
{
   /// <summary>
   /// A connection that a plug-in hands back through AcopLinkCallback. The transport link is one.
   /// </summary>
   public interface AcopConnection
   {
   } // public interface AcopConnection
}
