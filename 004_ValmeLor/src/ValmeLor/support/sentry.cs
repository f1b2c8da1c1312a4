namespace ValmeLor.support
{
    /// <summary>
    /// The service's error reporter: the shared welderix.Util.Sentry under the name the service
    /// code calls. Lifecycle.startup configures it (diagnostics.sentry.*).
    /// </summary>
    class sentry : welderix.Util.Sentry
    {
    }
}
