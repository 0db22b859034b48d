/*
 * COM-visible factory with no generated class interface; each call wraps the host client in a new
 * AdoptionDxpModule.
 */
using Melnotro.Adoption.DxpIntegration;

namespace CSharpPlugin
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class PluginFactory : IPluginFactory
    {
        public object InvokePluginFactory(DXP.IClient client) => new AdoptionDxpModule(client);
    }
}
