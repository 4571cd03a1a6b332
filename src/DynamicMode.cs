/*
 * What a band's dynamic EQ does. DynamicBand.Mode keeps the number, as the settings file, the
 * presets and the engine's layout store it; the window compares and sets it through this enum.
 */
enum DynamicMode
{
    Off = 0,
    /// <summary>Compress above threshold: the band's gain is cut while the band is loud.</summary>
    Cut = 1,
    /// <summary>Boost above threshold.</summary>
    Boost = 2
}
