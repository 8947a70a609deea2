namespace Fast.Core.Net;

public sealed class TrpcException : Exception
{
    /// <summary>
    /// fromServer defaults to false, so exceptions raised locally can never report IsRevoked.
    /// </summary>
    public TrpcException(string code, string message, int httpStatus, bool fromServer = false) : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
        FromServer = fromServer;
    }

    public string Code { get; }
    public int HttpStatus { get; }

    /// True for a tRPC envelope error returned by the server.
    public bool FromServer { get; }

    /// <summary>
    /// A bare HTTP 401 counts as unauthorized but not as revoked, since revocation also requires a
    /// server envelope.
    /// </summary>
    public bool IsUnauthorized => HttpStatus == 401 || Code == "UNAUTHORIZED";

    /// True only when the server reported UNAUTHORIZED in a tRPC envelope.
    public bool IsRevoked => FromServer && Code == "UNAUTHORIZED";
}
