// Stand-in for the conference client's ConfAUpdate COM library, which exists only where the
// conference client is installed on Windows. It writes each command it is sent to standard output.
using System;
using System.Runtime.InteropServices;

namespace ConfAUpdate
{
    [ComImport, Guid("5E0C6A52-8B8F-4C0B-9E4A-2F1D7C3B6A91"), CoClass(typeof(ClientUpdatorClass))]
    public interface ClientUpdator
    {
        void SendCommand(string command);
    }

    [Guid("3D7A4B0F-0AD1-4043-9569-5CD8EFCF1FCC")]
    public class ClientUpdatorClass : ClientUpdator
    {
        public void SendCommand(string command)
        {
            Console.WriteLine(command);
        }
    }
}
