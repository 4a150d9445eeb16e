/*
 * Holds every setting of the mod as a static ConfigEntry field and registers them all in Bind
 * against a BepInEx ConfigFile, each with its section, key, default and description. The fields
 * stay null until Bind has run, so it has to be called before any code reads a setting's Value.
 * Where a range or a list of allowed strings is given, BepInEx holds the value to it. The robe
 * emblem code reads CompassHideRobeParts, and ShopPrice.Fixed takes a price in thousands of the
 * kind these PriceK entries hold.
 */
using BepInEx.Configuration;

namespace BrilaNex;

/// <summary>
/// The settings (the mod's <c>.cfg</c> file in <c>BepInEx/config</c>) — every number that decides how
/// the mod plays, with a note on what it does. Each compass has its own shop switch and price, and all the
/// compass settings sit under <c>[Pocket Compasses]</c>.
/// </summary>
internal static class Settings
{
    // ---- [Pocket Compasses] --------------------------------------------------------------

    internal static ConfigEntry<bool> EnemyCompassEnabled;
    internal static ConfigEntry<bool> ExtractionCompassEnabled;
    /// <summary>The compasses' shop prices, whole thousands ($5K = 5) — each has its own, and ShopPrice.Fixed pins each one.</summary>
    internal static ConfigEntry<int> EnemyCompassPriceK;
    internal static ConfigEntry<int> ExtractionCompassPriceK;
    /// <summary>
    /// The default of 1.733 is 5.2 divided by 3, rounded, so the compass comes out a third of the
    /// size of the compass valuables.
    /// </summary>
    internal static ConfigEntry<float> CompassScale;
    internal static ConfigEntry<float> CompassEmblemVsCompass;
    /// <summary>
    /// Degrees about the up axis, held to -180 to 180. RobeMini.Spawn turns the model by its yaw
    /// and rotates the placement offset by the same amount, so the lowest point still sits on the
    /// parent's origin.
    /// </summary>
    internal static ConfigEntry<float> CompassRobeYaw;
    /// <summary>
    /// RobeMini splits this on commas, trims and lowercases each word, drops empty ones, and skips
    /// any renderer whose own name contains a word. Parent names are not checked. Build runs only
    /// on the first Spawn, so a change made after that has no effect until restart.
    /// </summary>
    internal static ConfigEntry<string> CompassHideRobeParts;
    internal static ConfigEntry<string> CompassExtractionParts;
    /// <summary>
    /// Held to 5–3600 seconds. The default of 300 gives five minutes of arrow.
    /// </summary>
    internal static ConfigEntry<float> CompassEffectSeconds;
    /// <summary>
    /// At 0 the arrow can end as soon as nothing is left to point to. Larger values let a new
    /// target appear before it ends.
    /// </summary>
    internal static ConfigEntry<float> CompassNoTargetGrace;
    /// <summary>
    /// Scales with the haul text's height, so it follows whatever size that text is drawn at.
    /// </summary>
    internal static ConfigEntry<float> ArrowSizeVsText;
    internal static ConfigEntry<float> ArrowOffsetX;
    internal static ConfigEntry<float> ArrowOffsetY;
    internal static ConfigEntry<float> TimerSizeVsText;
    /// <summary>
    /// On by default, like the other DebugLog switches, so uses and endings go to LogOutput.log
    /// unless switched off.
    /// </summary>
    internal static ConfigEntry<bool> CompassDebugLog;

    // ---- [All-Seeing Monocle] --------------------------------------------------------------

    internal static ConfigEntry<bool> MonocleEnabled;
    internal static ConfigEntry<int> MonoclePriceK;
    /// <summary>
    /// Charges times SecondsPerCharge gives the sight time in a full battery. With the defaults
    /// that is 10 × 10 = 100 seconds.
    /// </summary>
    internal static ConfigEntry<int> MonocleCharges;
    /// <summary>
    /// A charge is spent at the start of each block. Looking for 11 seconds at the default of 10
    /// therefore costs 2 charges, and looking for 1 second still costs 1.
    /// </summary>
    internal static ConfigEntry<float> MonocleSecondsPerCharge;
    internal static ConfigEntry<float> MonocleSizeVsDrone;
    internal static ConfigEntry<float> MonocleZoomSeconds;
    /// <summary>
    /// Held to 5–500 metres. Valuables farther away than this are not shown through walls.
    /// </summary>
    internal static ConfigEntry<float> MonocleEspRange;
    /// <summary>
    /// A fraction of the screen's diagonal, not its width. At 1 the circle's rim meets the corners,
    /// and at 0.5 it spans half the diagonal.
    /// </summary>
    internal static ConfigEntry<float> MonocleLensSize;
    internal static ConfigEntry<bool> MonocleDebugLog;
    /// <summary>
    /// AcceptableValueList limits this to exactly "Discover" or "Reminder". Any other text in the
    /// file is not accepted as a value.
    /// </summary>
    internal static ConfigEntry<string> MonocleHighlight;

    // ---- [Decoy Bear] ------------------------------------------------------------------------

    internal static ConfigEntry<bool> DecoyBearEnabled;
    internal static ConfigEntry<int> DecoyBearPriceK;
    /// <summary>
    /// Only switches logging. It has no effect on how the Decoy Bear behaves.
    /// </summary>
    internal static ConfigEntry<bool> DecoyBearDebugLog;

    /// <summary>Binds every setting and its info text.</summary>
    internal static void Bind(ConfigFile c)
    {
        // ---- [All-Seeing Monocle] ---------------------------------------------------------
        MonocleEnabled = c.Bind("All-Seeing Monocle", "Enabled", true,
            "Adds the All-Seeing Monocle to the shop (restart to apply).");
        // A price of 8 becomes 8 × 1000 / 4 = 2000 in ShopPrice.Fixed. The shop's ×4 multiplier
        // then brings it back to $8K.
        MonoclePriceK = c.Bind("All-Seeing Monocle", "Price", 8,
            new ConfigDescription("Shop price in thousands ($8K = 8). Fixed: it doesn't rise from level to level (restart to apply).",
                                  new AcceptableValueRange<int>(1, 100)));
        MonocleCharges = c.Bind("All-Seeing Monocle", "ChargesPerBattery", 10,
            new ConfigDescription("Charges in a full battery (restart to apply).",
                                  new AcceptableValueRange<int>(1, 50)));
        MonocleSecondsPerCharge = c.Bind("All-Seeing Monocle", "SecondsPerCharge", 10f,
            new ConfigDescription("Each charge gives this many seconds of sight. A charge is used the moment you look through it and again at the start of every further block of this length, so stopping early still costs the whole charge.",
                                  new AcceptableValueRange<float>(1f, 120f)));
        MonocleSizeVsDrone = c.Bind("All-Seeing Monocle", "SizeVsDrone", 1f,
            new ConfigDescription("The monocle's size compared with the drone it's built on (it keeps the drone's colliders and feel) (restart to apply).",
                                  new AcceptableValueRange<float>(0.3f, 3f)));
        MonocleZoomSeconds = c.Bind("All-Seeing Monocle", "ZoomSeconds", 0.55f,
            new ConfigDescription("How long the monocle takes to fly up to your eye (and a bit less to go back).",
                                  new AcceptableValueRange<float>(0.1f, 3f)));
        MonocleEspRange = c.Bind("All-Seeing Monocle", "SightRangeMetres", 10f,
            new ConfigDescription("Valuables within this many metres are shown through walls.",
                                  new AcceptableValueRange<float>(5f, 500f)));
        MonocleLensSize = c.Bind("All-Seeing Monocle", "LensSize", 0.95f,
            new ConfigDescription("The lens's diameter on screen as a fraction of the screen's diagonal (1 = the rim just touches the corners; smaller shows more of the gold rim).",
                                  new AcceptableValueRange<float>(0.5f, 1.2f)));
        MonocleHighlight = c.Bind("All-Seeing Monocle", "HighlightStyle", "Discover",
            new ConfigDescription("Which of the game's valuable highlights to use: Discover (the yellow one you see when you find a valuable) or Reminder.",
                                  new AcceptableValueList<string>("Discover", "Reminder")));
        MonocleDebugLog = c.Bind("All-Seeing Monocle", "DebugLog", true,
            "Logs the cosmetic's pieces, uses, charges spent and why it switched off (LogOutput.log).");

        // ---- [Pocket Compasses] -----------------------------------------------------------
        EnemyCompassEnabled = c.Bind("Pocket Compasses", "EnemyCompassEnabled", true,
            "Adds the Pocket Enemy Compass to the shop: break it to get an arrow on your screen pointing to the nearest enemy (restart to apply).");
        ExtractionCompassEnabled = c.Bind("Pocket Compasses", "ExtractionCompassEnabled", true,
            "Adds the Pocket Extraction Compass to the shop: break it to get an arrow on your screen pointing to the nearest unfinished extraction point (restart to apply).");
        // The 1–100 range means ShopPrice.Fixed's Mathf.Max(1, …) never changes a value bound
        // here. With the default of 5, the value stored is 5 × 1000 / 4 = 1250.
        EnemyCompassPriceK = c.Bind("Pocket Compasses", "EnemyCompassPrice", 5,
            new ConfigDescription("Shop price of the Pocket Enemy Compass, in thousands ($5K = 5). Fixed: it doesn't rise from level to level (restart to apply).",
                                  new AcceptableValueRange<int>(1, 100)));
        // A separate entry from the Enemy Compass price, so the two compasses can cost different
        // amounts. The default of 2 works out to a value of 500.
        ExtractionCompassPriceK = c.Bind("Pocket Compasses", "ExtractionCompassPrice", 2,
            new ConfigDescription("Shop price of the Pocket Extraction Compass, in thousands ($2K = 2). Fixed: it doesn't rise from level to level (restart to apply).",
                                  new AcceptableValueRange<int>(1, 100)));
        CompassScale = c.Bind("Pocket Compasses", "ItemScale", 1.733f,
            new ConfigDescription("Size of the compass model. 1.733 is a third of the compass valuables' default size (5.2) (restart to apply).",
                                  new AcceptableValueRange<float>(0.5f, 8f)));
        // A fraction of the frame's height. At the default of 0.5 the emblem is half as tall as
        // the frame, and at 2 it is twice as tall.
        CompassEmblemVsCompass = c.Bind("Pocket Compasses", "EmblemVsCompass", 0.5f,
            new ConfigDescription("Height of the emblem on top (the little Robe or extraction screen) as a fraction of the compass frame's height (restart to apply).",
                                  new AcceptableValueRange<float>(0.1f, 2f)));
        CompassRobeYaw = c.Bind("Pocket Compasses", "RobeYaw", 0f,
            new ConfigDescription("Turns the Pocket Enemy Compass's little Robe, in degrees, in case it faces the wrong way.",
                                  new AcceptableValueRange<float>(-180f, 180f)));
        // A plain string with no range, so anything is accepted. The empty default hides nothing
        // beyond the map, UI, icon and flashlight pieces RobeMini already drops.
        CompassHideRobeParts = c.Bind("Pocket Compasses", "HideRobeParts", "",
            "Comma-separated names (or parts of names) of Robe pieces to hide on the Pocket Enemy Compass, if an odd piece shows up (the names are listed in LogOutput.log).");
        CompassExtractionParts = c.Bind("Pocket Compasses", "ExtractionScreenParts", "",
            "The Pocket Extraction Compass copies the level's real extraction screen. If the wrong pieces show up, list the right ones here (comma-separated names or parts of names, from the 'extraction point's pieces' list in LogOutput.log).");
        // The arrow lasts at most this long. The grace setting below can end it earlier.
        CompassEffectSeconds = c.Bind("Pocket Compasses", "ArrowSeconds", 300f,
            new ConfigDescription("How long the arrow lasts after breaking a compass, in seconds (300 = 5 minutes). It ends sooner when there's nothing left to point to.",
                                  new AcceptableValueRange<float>(5f, 3600f)));
        CompassNoTargetGrace = c.Bind("Pocket Compasses", "NoTargetGraceSeconds", 3f,
            new ConfigDescription("The arrow ends once there has been nothing to point to for this long (so it doesn't vanish the moment an enemy dies while another is about to appear).",
                                  new AcceptableValueRange<float>(0f, 60f)));
        ArrowSizeVsText = c.Bind("Pocket Compasses", "ArrowSize", 0.8f,
            new ConfigDescription("The arrow's size as a multiple of the height of the haul text above it.",
                                  new AcceptableValueRange<float>(0.3f, 6f)));
        TimerSizeVsText = c.Bind("Pocket Compasses", "TimerSize", 0.45f,
            new ConfigDescription("The countdown under each arrow: its text height as a multiple of the haul text's height.",
                                  new AcceptableValueRange<float>(0.1f, 2f)));
        // Measured in multiples of the arrow's own size. Changing ArrowSize also moves the arrow
        // by the same proportion.
        ArrowOffsetX = c.Bind("Pocket Compasses", "ArrowOffsetX", 0f,
            "Moves the arrow sideways, in multiples of its own size (+ = right).");
        ArrowOffsetY = c.Bind("Pocket Compasses", "ArrowOffsetY", 0f,
            "Moves the arrow up or down, in multiples of its own size (+ = up).");
        CompassDebugLog = c.Bind("Pocket Compasses", "DebugLog", true,
            "Logs uses, rejections, where the arrow is anchored and why it ended (LogOutput.log).");

        // ---- [Decoy Bear] -----------------------------------------------------------------
        DecoyBearEnabled = c.Bind("Decoy Bear", "Enabled", true,
            "Adds the Decoy Bear to the shop: wind it up and it calls enemies to itself (restart to apply).");
        DecoyBearPriceK = c.Bind("Decoy Bear", "Price", 4,
            new ConfigDescription("Shop price in thousands ($4K = 4). Fixed: it doesn't rise from level to level (restart to apply).",
                                  new AcceptableValueRange<int>(1, 100)));
        // As with the other sections, this only controls what goes into LogOutput.log.
        DecoyBearDebugLog = c.Bind("Decoy Bear", "DebugLog", true,
            "Logs winding, arming, calls, hits and why it broke (LogOutput.log).");
    }
}
