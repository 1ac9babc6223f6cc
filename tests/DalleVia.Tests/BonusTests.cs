/*
 * Drives the bonus orb game through the real input paths. Each test first unlocks the game in the
 * debug menu, then uses the ModeList and Bonus helpers to reach Miki's turn. The helpers Set and
 * DropAt write a position straight into Game.Board and then play one column, so each case begins
 * from a chosen board. The tests cover wins in all four directions, the opponent's choice between
 * winning and blocking, a full board and a full column, and mouse input.
 */
using DalleVia.Core;
using Xunit;
using static DalleVia.Tests.Session;

namespace DalleVia.Tests;

public class BonusTests
{
    /// <summary>The bonus unlocked from the debug menu, then New game: the mode list.</summary>
    private static Session ModeList(int game = 1)
    {
        var s = new Session(game);
        s.App.ToggleDebugMenu();
        for (int i = 0; i < 3; i++) s.App.KeyPressed(0, 6);
        s.App.KeyPressed(0, 8);                     // Unlock bonus
        s.App.ToggleDebugMenu();
        s.Menu();
        Assert.Equal(State.ModeMenu, s.Game.CurrentState);
        Assert.Equal(App.InputContext.Menu, s.App.Context);
        return s;
    }

    /// <summary>The mode list's second entry.</summary>
    private static Session Bonus(int game = 1)
    {
        var s = ModeList(game);
        s.App.KeyPressed(0, 6);
        s.App.KeyPressed(0, 8);
        Assert.Equal(State.BonusPlayerTurn, s.Game.CurrentState);
        return s;
    }

    /// <summary>Orbs set straight onto the board: (col, row, side), row 4 the bottom.</summary>
    private static void Set(Session s, params (int C, int R, int Side)[] orbs)
    {
        foreach (var (c, r, side) in orbs) s.Game.Board[c, r] = side;
    }

    /// <summary>The cursor to a column with the keys, then Confirm.</summary>
    private static void DropAt(Session s, int col)
    {
        // Five Left presses reach column 0 from any of the five columns, as long as the cursor
        // stops at the left edge, so the Right count that follows equals the target column.
        for (int i = 0; i < 5; i++) s.Press(Left);
        for (int i = 0; i < col; i++) s.Press(Right);
        s.Press(Confirm);
    }

    [Fact]
    public void With_the_bonus_unlocked_New_game_asks_and_the_adventure_is_the_first_choice()
    {
        var s = ModeList(2);
        s.App.KeyPressed(0, 8);
        Assert.Equal((State.Cutscene, Area.IntroCutscene), (s.Game.CurrentState, s.Game.CurrentArea));
    }

    /// <summary>
    /// Each case gives side 1 three in a line and the column whose drop makes four. In the rising
    /// case, column 3 already holds rows 4 to 2, so the orb lands at (3,1) and completes (0,4),
    /// (1,3), (2,2), (3,1). In the falling case, the mirror drop in column 1 lands at (1,1).
    /// </summary>
    public static TheoryData<(int C, int R, int Side)[], int> Fours => new()
    {
        { [(0, 4, 1), (1, 4, 1), (2, 4, 1)], 3 },                                               // a row
        { [(2, 4, 1), (2, 3, 1), (2, 2, 1)], 2 },                                               // a column
        { [(0, 4, 1), (1, 4, 2), (1, 3, 1), (2, 4, 2), (2, 3, 2), (2, 2, 1), (3, 4, 2), (3, 3, 2), (3, 2, 2)], 3 },   // rising
        { [(4, 4, 1), (3, 4, 2), (3, 3, 1), (2, 4, 2), (2, 3, 2), (2, 2, 1), (1, 4, 2), (1, 3, 2), (1, 2, 2)], 1 },   // falling
    };

    [Theory]
    [MemberData(nameof(Fours))]
    public void Four_in_a_row_wins_and_the_score_goes_to_the_name_entry((int C, int R, int Side)[] board, int col)
    {
        var s = Bonus();
        Set(s, board);
        DropAt(s, col);
        Assert.Equal(State.BonusAnimating, s.Game.CurrentState);
        // TickUntil stops at its tick limit and returns false, so an event that never comes fails
        // the assert and does not hang the test.
        Assert.True(s.TickUntil(() => s.Host.Played.Last() == Sfx.Bonus, 20));
        Assert.Equal(1000 + 100 * 12, s.Game.Score);
        var g = new Canvas(new Bitmap(176, 144));
        s.App.Draw(g);
        Assert.Contains(g.Texts, t => t.Text == "You win!");
        Assert.True(s.TickUntil(() => s.App.InNameEntry, 101));
        s.App.ConfirmName();
        // The stored high score is the same 2200 as 1000 + 100 * 12 above.
        Assert.Equal(2200, s.Storage.Data.HighScores[0].Score);
    }

    [Fact]
    public void The_opponent_takes_a_winning_column_before_blocking_and_blocks_when_it_cannot_win()
    {
        var s = Bonus();
        // Side 2 holds the bottom row in columns 0 to 2, and Miki holds column 4 from row 4 up to
        // row 2. The opponent can win at (3,4) or block at (4,1), and the assert checks it wins.
        Set(s, (0, 4, 2), (1, 4, 2), (2, 4, 2), (4, 4, 1), (4, 3, 1), (4, 2, 1));
        DropAt(s, 0);
        Assert.True(s.TickUntil(() => s.Game.CurrentState == State.BonusAiThinking, 20));
        // Still thinking after 24 more ticks shows that the opponent's move is delayed and not
        // made on the tick it is asked for.
        s.Tick(24);
        Assert.Equal(State.BonusAiThinking, s.Game.CurrentState);
        Assert.True(s.TickUntil(() => s.Host.Played.Last() == Sfx.GameOver, 40));
        Assert.Equal(2, s.Game.Board[3, 4]);
        Assert.Equal(0, s.Game.Score);

        s = Bonus();
        // Only Miki threatens now, so the opponent must drop on top of column 4 at row 1.
        Set(s, (4, 4, 1), (4, 3, 1), (4, 2, 1));
        DropAt(s, 0);
        Assert.True(s.TickUntil(() => s.Game.CurrentState == State.BonusPlayerTurn, 60));
        Assert.Equal(2, s.Game.Board[4, 1]);
    }

    [Fact]
    public void A_full_board_is_a_draw_and_a_full_column_takes_no_orb()
    {
        // (c / 2 + r) % 2 + 1 alternates the sides by row and pairs the columns, so no four forms.
        // Column 0's top cell is filled, so the first drop there is refused, and (4,0) is the only
        // empty cell.
        var s = Bonus();
        // a board with no four anywhere, all but the top-right cell filled
        for (int c = 0; c < 5; c++)
            for (int r = 0; r < 5; r++)
                if (c != 4 || r != 0) s.Game.Board[c, r] = (c / 2 + r) % 2 + 1;
        DropAt(s, 0);                               // full: nothing happens
        Assert.Equal(State.BonusPlayerTurn, s.Game.CurrentState);
        // No Coin sound shows that no orb was dropped.
        Assert.DoesNotContain(Sfx.Coin, s.Host.Played);
        DropAt(s, 4);
        // The draw is worth 500.
        Assert.True(s.TickUntil(() => s.Game.Score == 500, 10));
        Assert.True(s.TickUntil(() => s.App.InNameEntry, 101));
    }

    [Fact]
    public void The_mouse_moves_the_cursor_and_drops_only_on_Mikis_turn()
    {
        var s = Bonus(2);
        // (161 - 10 - 5 - 125) / 2 is 10 in integer division, so boardX is 25, and the press at x
        // 102 falls inside column 3.
        int cellW = 25, boardX = 10 + 5 + (161 - 10 - 5 - 5 * cellW) / 2;
        s.App.PointerMoved(boardX + 3 * cellW + 2, 60);
        s.App.PointerPressed(boardX + 3 * cellW + 2, 60);
        Assert.Equal(State.BonusAnimating, s.Game.CurrentState);
        s.App.PointerPressed(boardX + 1, 60);       // ignored while the orb falls
        Assert.True(s.TickUntil(() => s.Game.CurrentState == State.BonusPlayerTurn, 60));
        Assert.Equal(1, s.Game.Board[3, 4]);
        // Exactly one side-1 orb on the whole board proves that the press during the fall dropped
        // nothing.
        Assert.Equal(1, Enumerable.Range(0, 5).Sum(c => Enumerable.Range(0, 5).Count(r => s.Game.Board[c, r] == 1)));
    }
}
