// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the error a remote site answers with.
using System.Net;

namespace uSync.Expansions.Core.Errors;

/// <summary>A remote site answered a call with an error.</summary>
public class SyncRemoteException(string message, string exceptionMessage, string path, HttpStatusCode statusCode)
    : Exception($"{message} ({path} {(int)statusCode}) {exceptionMessage}")
{
    public string RemoteMessage { get; } = message;
    public string ExceptionMessage { get; } = exceptionMessage;
    public string Path { get; } = path;
    public HttpStatusCode StatusCode { get; } = statusCode;
}
