/*
 * Picks which startup item the app uses: the packaged one when packaged is true, otherwise the
 * registry one. The choice is fixed once at construction.
 */
namespace Talvivex.Platform;

public sealed class StartupItemRouter
{
    private readonly bool _packaged;
    private readonly IStartupItem _packagedItem;
    private readonly IStartupItem _registryItem;

    public StartupItemRouter(
        bool packaged,
        IStartupItem packagedItem,
        IStartupItem registryItem)
    {
        ArgumentNullException.ThrowIfNull(packagedItem);
        ArgumentNullException.ThrowIfNull(registryItem);
        _packaged = packaged;
        _packagedItem = packagedItem;
        _registryItem = registryItem;
    }

    public bool IsPackaged => _packaged;

    public IStartupItem Current => _packaged
        ? _packagedItem
        : _registryItem;

    /// <summary>
    /// First-launch auto-enable applies only to the registry-backed item, so a packaged run reports
    /// false.
    /// </summary>
    public bool AutoEnablesOnFirstLaunch => !_packaged;
}
