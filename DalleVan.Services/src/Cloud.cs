namespace DalleVan.Core
{
    /// <summary>Where the vendor's cloud is reached.</summary>
    public static class AppInfo
    {
        /// <summary>The environment value holding the cloud base URL.</summary>
        public const string CloudVariable = "DALLEVAN_CLOUD";

        /// <summary>
        /// The vendor cloud's base URL (licence server, serial verify, broadcasts, login ads, update feed),
        /// without a trailing slash: the DALLEVAN_CLOUD environment value, else the local stand-in's address.
        /// </summary>
        public static string Website =>
            Environment.GetEnvironmentVariable(CloudVariable)?.Trim().TrimEnd('/') is { Length: > 0 } s ? s : "http://127.0.0.1:5080";
    }
}

namespace DalleVan.Comms
{
    /// <summary>The cloud addresses under one base URL.</summary>
    public sealed record Endpoints(string License, string Broadcasts, string LoginAds)
    {
        public static Endpoints For(string site) => new(site, site + "/api/broadcasts", site + "/api/login-ads");
    }
}
