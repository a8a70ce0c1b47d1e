namespace IXDABEX.DriverAI.DriverEngine;

public sealed partial class CloudDriverCatalog
{
    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;
    private readonly string _cacheFile;
}
