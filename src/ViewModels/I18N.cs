/*
 * User-facing error texts, kept as English constants.
 */
namespace Valralio.ViewModels
{
    public static class I18N
    {
        public const string ErrorCheckNetworkConnectionFailed = "Unable to connect to the server";
        public const string ErrorProcessPlaylistFailed = "Unable to read playlist from foreground application";
    }
}
