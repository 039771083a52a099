/*
 * Stand-in for the licence server, which can't be had here: it refuses every key.
 */
namespace SOLNOTEC.License.Server
{
    public static class LicenseServer
    {
        public static bool validate(string product, string id, string bundle, string key)
        {
            return false;
        }
    }
}
