/*
 * Declares the namespace holding the WCF client helpers; the internal class has no members.
 */
namespace CaldeDor.Services.Clients.WCF
{
    internal class NamespaceDoc
    {
    }
}
