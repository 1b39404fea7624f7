/*
 * Binds every configuration entry from the given file and exposes derived values. Entries bound
 * through the helper are marked admin-only. DebugLogging and the Local group are bound directly,
 * so each player keeps their own. The three presentation properties use the server value while
 * LockConfiguration is on and the personal value otherwise.
 */
using BepInEx.Configuration;

namespace RevivalStone;

// Gameplay always reads the server value. The one-sided lock merely prevents a
// player from changing it locally while they are connected to a server.
internal sealed class Settings
{
    internal readonly ConfigEntry<bool> Enabled, Skills, Loot, Motion, Damage, Particles, Sounds, Countdown, Locked, Debug;
    internal readonly ConfigEntry<int> Seconds, Ritual, Percent, Cores, Stones, Level, Stack, Range;
    internal readonly ConfigEntry<Station> Bench;
    internal readonly ConfigEntry<bool> LocalParticles, LocalSounds, LocalCountdown;
    /// <summary>
    /// Combines WindowSeconds and RitualSeconds through Rules.Duration. Server code uses this value
    /// for Begin and for the Channel reply.
    /// </summary>
    internal int Duration => Rules.Duration(Seconds.Value, Ritual.Value);

    /// <summary>
    /// Every entry bound through this helper carries IsAdminOnly. The range is null for booleans
    /// and the station enum, which leaves them unbounded.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(string group, string key, T value, string help, AcceptableValueBase range, ConfigFile file) =>
        file.Bind(group, key, value, new ConfigDescription(help, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));

    /// <summary>
    /// Inclusive integer range shorthand, for example R(5, 900) for WindowSeconds.
    /// </summary>
    internal static AcceptableValueRange<int> R(int min, int max) => new AcceptableValueRange<int>(min, max);

    internal Settings(ConfigFile file)
    {
        Enabled = Bind("General", "Enabled", true, "Allow crafting and cooperative revival. Existing items stay registered.", null, file);
        Locked = Bind("General", "LockConfiguration", true, "Enforce server presentation settings too. Gameplay always uses server rules.", null, file);
        // Bound without the admin attribute, so each machine controls its own logging.
        Debug = file.Bind("General", "DebugLogging", false, "Log local revival events and sample grave hover hits once per second during rescue windows.");
        Seconds = Bind("Revival", "WindowSeconds", 120, "Seconds from death to receive a revival. Allow time for travel and the ritual.", R(5, Rules.MaxWindow), file);
        Ritual = Bind("Revival", "RitualSeconds", 5, "Seconds spent at the grave. Always at least one second shorter than the window.", R(1, Rules.MaxRitual), file);
        Percent = Bind("Revival", "HealthPercent", 25, "Health on return as a percentage of maximum health at spawn. Minimum 1 HP.", R(1, 100), file);
        Range = Bind("Revival", "DistanceMetres", 3, "Stay within this many metres of the grave. Normal targeting range still applies.", R(1, 10), file);
        Skills = Bind("Revival", "PreventSkillLoss", true, "Restore pre-death skill progress only after a successful revival.", null, file);
        Loot = Bind("Revival", "RestoreInventory", true, "Ask the original grave to transfer its contents once using vanilla Take All.", null, file);
        Motion = Bind("Ritual", "CancelOnMovement", true, "Cancel if the helper moves over 0.45 m from the starting point, including knockback.", null, file);
        Damage = Bind("Ritual", "CancelOnDamage", true, "Cancel if the helper takes damage or loses health.", null, file);
        Cores = Bind("Crafting", "SurtlingCores", 5, "Surtling cores needed for one Revival Stone.", R(1, 100), file);
        Stones = Bind("Crafting", "Stone", 10, "Ordinary stone needed for one Revival Stone.", R(1, 200), file);
        Bench = Bind("Crafting", "Station", Station.Workbench, "Station required to craft.", null, file);
        Level = Bind("Crafting", "StationLevel", 1, "Minimum station level. Choose one your world can reach.", R(1, 10), file);
        // Stone.Refresh copies this onto the live item's shared data after items register.
        Stack = Bind("Crafting", "StackSize", 10, "Maximum Revival Stones per stack. Split larger stacks before lowering this limit.", R(1, 100), file);
        Particles = Bind("Presentation", "Particles", true, "Show rising embers on revival.", null, file);
        Sounds = Bind("Presentation", "Sounds", true, "Play the revival chime.", null, file);
        Countdown = Bind("Presentation", "Countdown", true, "Show seconds left to revive. Players can still respawn with the timer hidden.", null, file);
        // Personal presentation choices. They are read only while LockConfiguration is false.
        LocalParticles = file.Bind("Local", "Particles", true, "Personal ember preference when unlocked.");
        LocalSounds = file.Bind("Local", "Sounds", true, "Personal chime preference when unlocked.");
        LocalCountdown = file.Bind("Local", "Countdown", true, "Personal timer preference when unlocked.");
    }

    /// <summary>
    /// For example, with LockConfiguration true and Countdown false, ShowTime is false whatever
    /// LocalCountdown says.
    /// </summary>
    internal bool ShowTime => Locked.Value ? Countdown.Value : LocalCountdown.Value;
    internal bool ShowEffects => Locked.Value ? Particles.Value : LocalParticles.Value;
    internal bool PlaySound => Locked.Value ? Sounds.Value : LocalSounds.Value;
}

/// <summary>
/// Tag read by a configuration manager; only the admin-only flag is set here.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
