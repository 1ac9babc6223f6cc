/*
 * Defines what a host sees of the game core. The host can read screen and view sizes, strings,
 * score, state, area and frame count. It drives the game through Start, Update with its two timing
 * arguments, and key events. Draw calls render into a device-independent Canvas, and the host
 * handles scaling. Debug settings, engine tweaks, hitbox drawing, level skipping and bonus pointer
 * input sit beside these.
 */
using System;

namespace DalleVia.Core
{
    public interface INorsalorGame
    {
        // presentation
        int ScreenWidth { get; }
        int ScreenHeight { get; }
        int ViewWidth { get; }
        int ViewHeight { get; }
        void SetView(int w, int h);
        GameStrings Strings { get; }
        bool BonusUnlocked { get; set; }
        bool WantsQuit { get; }
        int Score { get; }
        int CurrentState { get; }
        int CurrentArea { get; }
        int Frame { get; }

        void EnableRendering();
        void ReloadAssets();
        void Start();
        void Update(int dt, int totalMs);

        // input from host
        void KeyPressed(int key, int action);
        void KeyReleased(int key, int action);
        void ChooseMode(int index);

        DebugSettings Debug { get; set; }
        Func<GameAction, string> ActionName { get; set; }
        void DrawHitboxes(Canvas g);
        EngineTweaks Tweaks { get; }
        void ReleaseAll();
        void DebugSkipLevel();
        void BonusPointer(int x, int y, bool click);

        /// <summary>
        /// Draw full screen into the given device-independent canvas. Host decides scaling/upload.
        /// </summary>
        bool Draw(Canvas g);

        /// <summary>
        /// Draws the animated backdrop - opening
        /// </summary>
        void DrawBackdrop(Canvas g, int frame);
    }
}
