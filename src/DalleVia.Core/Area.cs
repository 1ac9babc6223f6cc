/*
 * Integer area codes: negative values mark the intro and outro cutscenes, and 0 to 2 name the
 * main, sub and final areas.
 */
namespace DalleVia.Core
{
    public static class Area
    {
        public const int OutroCutscene = -2;
        public const int IntroCutscene = -1;
        public const int Main = 0;
        public const int SubArea = 1;
        public const int Final = 2;
    }
}
