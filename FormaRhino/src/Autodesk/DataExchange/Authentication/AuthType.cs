/*
 * Lists the two authentication kinds, PKCE and ThreeLeggedAPI, as an internal enum.
 */
namespace Autodesk.DataExchange.Authentication
{
    internal enum AuthType
    {
        PKCE,
        ThreeLeggedAPI
    }
}
