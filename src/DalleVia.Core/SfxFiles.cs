/*
 * Maps each sound effect to the file name of its .ott resource; a value outside the twelve listed
 * throws ArgumentOutOfRangeException.
 */
namespace DalleVia.Core;

public static class SfxFiles
{
    public static string FileName(Sfx s) => s switch
    {
        Sfx.OnceUponATime => "onceuponatime.ott",
        Sfx.Bonus => "bonus.ott",
        Sfx.Cage => "cage.ott",
        Sfx.Coin => "coin.ott",
        Sfx.Damage => "damage.ott",
        Sfx.GameEnd => "gameend.ott",
        Sfx.GameOver => "gameover.ott",
        Sfx.GameStart => "gamestart.ott",
        Sfx.Key => "key.ott",
        Sfx.Lord => "lord.ott",
        Sfx.Title => "title.ott",
        Sfx.Transportation => "transportation.ott",
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };
}
