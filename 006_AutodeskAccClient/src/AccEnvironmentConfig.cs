using Autodesk.SDKManager;

namespace Autodesk.Acc.Client;

/// <summary>
///     Environment Configuration for using ACC client
/// </summary>
public class AccEnvironmentConfig
{
    /// <summary>
    ///     Environment constructor
    /// </summary>
    /// <param name="environment">ADSKEnvironment</param>
    public AccEnvironmentConfig(AdskEnvironment environment)
    {
        // Stored as given; the constructor does no validation or defaulting of the environment.
        Environment = environment;
    }

    /// <summary>
    ///     Environment field
    /// </summary>
    public AdskEnvironment Environment { get; }
} // class
