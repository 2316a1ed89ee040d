/*
 * Names the five HTTP verbs that WebApiHelpers.RequestMethod maps an HttpMethod onto.
 */
namespace CaldeDor.Services.Clients.WebAPI
{
    public enum RequestMethods
    {
        GET,
        POST,
        PUT,
        DELETE,
        PATCH
    }
}
