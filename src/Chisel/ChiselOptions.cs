/*
 * Options object carrying one keep-alive setting held as a string.
 */
namespace EvveBex.IdentityBridge.Agent.Chisel
{
    internal class ChiselOptions
    {
        public string KeepAlive { get; set; }
    }
}
