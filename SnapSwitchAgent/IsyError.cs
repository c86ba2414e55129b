/*
 * Six failure kinds, from an unavailable network and rejected credentials to unparsable data.
 */
namespace SnapSwitch
{
    public enum IsyError
    {
        NetworkNotAvailable,
        ConnectionFailed,
        BadCredentials,
        ErrorResponse,
        ParseError,
        DataError
    }
}
