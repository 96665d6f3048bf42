/*
 * Declares a port contract whose only member is an initialization call.
 */
using System.IO.Ports;

namespace GaldaTor
{
    public interface IWespPort
    {
        void Initialize();
    }
}
