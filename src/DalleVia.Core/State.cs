/*
 * Integer game-state codes. They are not contiguous, with gaps at 1 and 2, 8 and 9, and 13 to 19.
 * Codes 20 and up cover the cutscene, the mode menu and four bonus-game phases.
 */
namespace DalleVia.Core
{
    public static class State
    {
        public const int Playing = 0;
        public const int GameOver = 3;
        public const int Lord1 = 4;
        public const int Lord2 = 5;
        public const int FinalStage = 6;
        public const int Unknown7 = 7;
        public const int WipeOut = 10;
        public const int WipeIn = 11;
        public const int Ending = 12;
        public const int Cutscene = 20;  
        public const int ModeMenu = 21;
        public const int BonusPlayerTurn = 22;
        public const int BonusAnimating = 23;
        public const int BonusAiThinking = 24;
        public const int BonusAiMoving = 25;
    }
}
