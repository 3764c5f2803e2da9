using System.Reflection;

namespace AcopTransport
{
   /// <summary>
   /// An instance of this class constructs the AcopLink object and facilitates
   /// calling the transport protocol specific methods.
   /// </summary>
   public class AcopTransportPlug
   {
      /// <summary>
      /// Holds the loaded assembly and names needed to reach one transport protocol's
      /// implementation. AcopPlug is set separately and not by either constructor.
      /// </summary>
      internal Assembly PlugAssembly;
      internal string PlugProtocolName;
      internal string PlugName;
      public AcopPlugin AcopPlug;

      /// <summary>
      /// Create a new plug-in.
      /// </summary>
      /// <param name="protocol">Name of the protocol</param>
      /// <param name="name">Instance of plug in</param>
      /// <param name="asm">Instantiated assembly of the DLL</param>

      public AcopTransportPlug(string protocol, string name, Assembly asm)
      {
         PlugProtocolName = protocol;
         PlugAssembly = asm;
         PlugName = name;
      }
      /// <summary>
      /// Copy constructor. It shares the same Assembly reference and does not copy AcopPlug, so the
      /// copy starts with it null.
      /// </summary>
      public AcopTransportPlug(AcopTransportPlug instance)
      {
         PlugProtocolName = instance.PlugProtocolName;
         PlugAssembly = instance.PlugAssembly;
         PlugName = instance.PlugName;
      }
   }
}
