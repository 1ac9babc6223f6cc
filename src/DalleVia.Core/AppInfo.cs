/*
 * Per-game settings: an about text plus flags for a splash screen, high-score ordering, storing an
 * empty name as a space and stopping the title sound on Enter; two preset instances hold them.
 */
namespace DalleVia.Core;

public sealed class AppInfo
{
    public string About { get; init; }
    public bool HasSplash { get; init; }
    public bool HighScoresFirst { get; init; }
    public bool EmptyNameBecomesSpace { get; init; }
    public bool StopTitleSoundOnEnter { get; init; }

    public static AppInfo DalleVia1 { get; } = new()
    {
        About = "Miki's World 1: The Lost Tiara v1.1.2\nCopyright 2002 Velmevan\n\n" +
                "PC port (unofficial) by CyveTec\nporter.example",
        HasSplash = false,
    };
    /// <summary>
    /// The only preset that turns flags on; the first game leaves every flag false.
    /// </summary>
    public static AppInfo DalleVia2 { get; } = new()
    {
        About = "Miki's World 2: The Storm Master v1.2.2\nCopyright 2002 Velmevan\n\n" +
                "PC port (unofficial) by CyveTec\nporter.example",
        HasSplash = false,
        HighScoresFirst = true,
        EmptyNameBecomesSpace = true,
        StopTitleSoundOnEnter = true,
    };
}
