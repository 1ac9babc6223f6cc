/*
 * Two view choices: the original view or an extended one.
 */
namespace DalleVia.Core
{
    public enum DisplayView
    {
        Original,
        Extended,
    }
}
