/*
 * Host-facing contract: given a client, return the plugin object.
 */
namespace CSharpPlugin
{
    public interface IPluginFactory
    {
        object InvokePluginFactory(DXP.IClient client);
    }
}
