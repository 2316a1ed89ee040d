namespace CaldeDor.Services.Clients.WebAPI
{
  /// <summary>
  ///  Clients for JSON Web API services.
  /// </summary>
  class NamespaceDoc
  {
  }
}
