/*
 * Tests StartupRegistration over dictionary-backed IStartupEntryStore instances for the run and
 * marker keys. The first launch turns start at login on once, and a run entry counts as enabled
 * only when it names this executable.
 */
using Talvivex.Platform;

namespace Talvivex.Core.Tests;

public sealed class StartupTests
{
    private sealed class MemoryStore(string keyPath) : IStartupEntryStore
    {
        public Dictionary<string, string> Values { get; } = new();

        public string KeyPath => keyPath;

        /// <summary>
        /// A missing name returns false, as a read of an absent value would.
        /// </summary>
        public bool TryRead(string name, out string value) => Values.TryGetValue(name, out value!);

        public void Write(string name, string value) => Values[name] = value;

        public void Delete(string name) => Values.Remove(name);
    }

    private const string Executable = @"C:\Program Files\Talvivex\Talvivex.exe";

    [Fact]
    public void TheFirstLaunchEnablesStartOnceAndThenLeavesItToTheUser()
    {
        var run = new MemoryStore(StartupRegistration.RunKeyPath);
        var marker = new MemoryStore(StartupRegistration.MarkerKeyPath);
        var registration = new StartupRegistration(run, marker, Executable);

        Assert.True(registration.EnableOnFirstLaunchIfNeeded());
        Assert.True(registration.IsEnabled);
        // The entry value is the executable path in double quotes.
        Assert.Equal("\"" + Executable + "\"", run.Values[StartupRegistration.EntryName]);

        registration.SetEnabled(false);
        // Once the user has turned it off, a later call neither re-enables it nor reports a
        // change.
        Assert.False(registration.EnableOnFirstLaunchIfNeeded());
        Assert.False(registration.IsEnabled);
    }

    [Fact]
    public void AnEntryForAnotherExecutableDoesNotCountAsEnabled()
    {
        var run = new MemoryStore(StartupRegistration.RunKeyPath);
        // An entry naming another path with extra arguments does not count as enabled and does not
        // block the first-launch enable, after which the entry names this executable.
        run.Write(StartupRegistration.EntryName, "\"C:\\Old\\Talvivex.exe\" --tray");
        var registration = new StartupRegistration(run, new MemoryStore(StartupRegistration.MarkerKeyPath), Executable);

        Assert.False(registration.IsEnabled);
        Assert.True(registration.EnableOnFirstLaunchIfNeeded());
        Assert.True(registration.IsEnabled);
    }
}
