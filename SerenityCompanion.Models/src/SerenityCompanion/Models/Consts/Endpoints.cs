/*
 * Holds the service name and the local HTTPS base URI as static, reassignable strings.
 */
namespace SerenityCompanion.Models.Consts
{
    public static class Endpoints
    {
        public static string SerenityCompanionServiceName = "TorsarexCompanion";
        public static string SerenityCompanionBaseUri = "https://localhost:5395/";
    }
}
