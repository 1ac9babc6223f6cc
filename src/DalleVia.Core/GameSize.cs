/*
 * Two game size variants, large and small.
 */
namespace DalleVia.Core
{
    public enum GameSize
    {
        Large,
        Small,
    }
}
