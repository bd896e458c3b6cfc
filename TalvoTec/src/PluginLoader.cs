/*
 * Empty IExtensionApplication hooks that the host calls on load and unload.
 */
using HostMgd.ApplicationServices;
using Teigha.Runtime;

namespace TalvoTec
{
    public class PluginLoader : IExtensionApplication
    {
        public void Initialize()
        {
        }

        public void Terminate()
        {
        }
    }
}
