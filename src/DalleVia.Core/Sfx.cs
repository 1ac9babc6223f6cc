/*
 * The twelve sound effects the game can play, each picked by name.
 */
namespace DalleVia.Core
{
    public enum Sfx
    {
        OnceUponATime,
        Bonus,
        Cage,
        Coin,
        Damage,
        GameEnd,
        GameOver,
        GameStart,
        Key,
        Lord,
        Title,
        Transportation,
    }
}
