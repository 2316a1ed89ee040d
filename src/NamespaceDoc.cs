namespace CaldeDor.Services.Clients
{
    /// <summary>
	/// The <see cref="CaldeDor.Services.Clients"/> namespace contains types for calling services and reading client settings.
    /// </summary>
    /// <seealso cref="CaldeDor.Services"/>
    [System.Runtime.CompilerServices.CompilerGenerated]
    internal class NamespaceDoc
    {
    }
}
