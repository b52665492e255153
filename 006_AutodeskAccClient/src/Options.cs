namespace Autodesk.Acc.Client
{
    /// <summary>
    /// Client settings bound through IOptionsMonitor; each section starts as a fresh instance so an
    /// unset one falls back to AccClientSurfaceSettings defaults.
    /// </summary>
    public class Options
    {
        public Autodesk.Http.RestClientOptions RestClientOptions { get; set; }

        /// <summary>
        /// Client-local caps for ACC Forma (Autodesk Construction Cloud) ACC APIs, overriding the <see cref="AccClientSurfaceSettings"/> defaults.
        /// </summary>
        public AccClientSurfaceSettings AccDocs { get; set; } = new();

        /// <summary>
        /// Client-local caps for the Forma Data API, overriding the <see cref="AccClientSurfaceSettings"/> defaults.
        /// </summary>
        public AccClientSurfaceSettings DataManagement { get; set; } = new();

        /// <summary>
        /// Client-local caps for the Forma OSS API, overriding the <see cref="AccClientSurfaceSettings"/> defaults.
        /// </summary>
        public AccClientSurfaceSettings Oss { get; set; } = new();
    }
}
