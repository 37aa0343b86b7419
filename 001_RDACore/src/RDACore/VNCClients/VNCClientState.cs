/*
 * Connection flag for a client; zero, the default, means disconnected.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore.VNCClients
{
    public enum VNCClientState
    {
        DisConnected=0,
        Connected=1,

    }
}
