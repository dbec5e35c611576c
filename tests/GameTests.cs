/*
 * xUnit tests that play whole games through typed commands on a Host and check the drawn board,
 * the HUD texts and the fields of the game's components. Each test gets its own GameTests instance
 * and so a new Host, whose constructor resets the engine's statics. Commands go through Do, which
 * runs five frames for each line, and waits go through host.Frames, at 60 frames per game second.
 * Mines are placed only at the first reveal, so most tests open a cell first and then find mines
 * and digits through the tiles' isMine and isRevealed fields and through Cell.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in and GameManager.instance are static: one test at a time, each on a new Host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts on a fresh Host; one test
    /// replaces it partway through.
    /// </summary>
    private Host host = new Host();

    private void Do(params string[] lines)
    {
        foreach (string line in lines) host.Handle(line);
    }

    private static TilesManager Manager => Object.FindObjectOfType<TilesManager>();
    private static Dictionary<Vector2, Tile> Tiles => Object.FindObjectsOfType<Tile>().ToDictionary(t => (Vector2)t.transform.position);
    /// <summary>
    /// FindWithTag gives null when no active object has the tag, so this throws rather than
    /// returning empty text.
    /// </summary>
    private static string Text(string tag) => GameObject.FindWithTag(tag).GetComponent<TextMeshProUGUI>().text;

    private char Cell(Vector2 p)
    {
        string[] board = host.Board();
        // Flips y the same way Board does, so cell (0, 0) is in the last row.
        return board[board.Length - 1 - (int)p.y][(int)p.x];
    }

    /// <summary>
    /// The up to eight cells one step away in x and y, with fewer at edges and corners.
    /// </summary>
    private static IEnumerable<Tile> Around(Vector2 p) => Tiles.Values.Where(t =>
        (Vector2)t.transform.position != p && System.Math.Abs(t.transform.position.x - p.x) <= 1 && System.Math.Abs(t.transform.position.y - p.y) <= 1);

    private static string At(string command, Vector2 p) => $"{command} {p.x} {p.y}";

    /// <summary>
    /// Picks the quick reveal mode and, if given, a difficulty step in settings, then plays and
    /// opens cell (5, 4) as the first reveal, which places the mines.
    /// </summary>
    private void StartGame(string quickRevealMode = "BothButtons", string difficulty = null)
    {
        Do("click Settings", "click " + quickRevealMode);
        if (difficulty != null) Do("click " + difficulty);
        Do("click Back", "click Play", "l 5 4");
    }

    // A digit with a closed safe cell around it, after its mines are flagged when flag is true.
    private Vector2 Digit(bool flag)
    {
        // The first digit in the dictionary's order; when the board is unchanged, a second call
        // picks the same cell. Right-clicking each mine next to it makes its flags match its
        // number.
        Vector2 digit = Tiles.Keys.First(p => char.IsDigit(Cell(p)) && Around(p).Any(t => !t.isMine && !t.isRevealed));
        if (flag)
        {
            foreach (Tile mine in Around(digit).Where(t => t.isMine)) Do(At("r", mine.transform.position));
        }
        return digit;
    }

    [Fact]
    public void PlayBuildsTheBoardOfTheStoredDifficulty()
    {
        Do("click Play");

        // With no stored change the board is 20 by 16, all closed, with 40 flags left.
        Assert.Equal(Enumerable.Repeat(new string('#', 20), 16), host.Board());
        Assert.Equal("40", Text("FlagText"));
        Assert.Equal("0s", Text("TimeText"));
        // Each probe lies one step outside the board, on a corner or an edge; the board's own cell
        // (0, 0) stays empty.
        foreach (var (x, y) in new[] { (-1, -1), (20, 16), (-1, 15), (20, 0), (5, -1), (5, 16) })
        {
            Assert.Same(Manager.ruleTile, Manager.tilemap.GetTile(new Vector3Int(x, y, 0)));
        }
        Assert.Null(Manager.tilemap.GetTile(new Vector3Int(0, 0, 0)));

        Do("click Pause", "click Menu");
        Assert.Contains("[Play]", host.Screen());
        Do("click Play");
        Assert.Single(Object.FindObjectsOfType<GameManager>());
        Assert.Equal(16, host.Board().Length);
    }

    [Fact]
    public void SettingsStepWithinBoundsAndChooseTheNextBoard()
    {
        Do("click Settings");
        Assert.Contains("Difficulty: Medium", host.Screen());
        // A reader of a setting that ranges from one upward shows its first message at one.
        ButtonClick reader = Object.FindObjectsOfType<ButtonClick>().First(c => c.prefToRead == "game_difficulty");
        // With prefMin 0 the stored value reads as Medium, message 1; raising the minimum to 1
        // turns that into message 0, Easy.
        reader.prefMin = 1;
        host.Frames(1);
        Assert.Contains("Difficulty: Easy", host.Screen());
        reader.prefMin = 0;
        // Two steps up from Medium stop at Hard, and three steps down from Hard stop at Easy, so
        // the value stays within 0 to 2.
        Do("click Harder", "click Harder");
        Assert.Contains("Difficulty: Hard", host.Screen());
        Do("click Easier", "click Easier", "click Easier");
        Assert.Contains("Difficulty: Easy", host.Screen());
        Do("click RightButton");
        Assert.Contains("QuickReveal: Right button", host.Screen());

        // Escape closes the settings panel, so Back is no longer shown.
        Do("esc");
        Assert.DoesNotContain("[Back]", host.Screen());
        Do("click Settings", "click Back", "click Play");

        Assert.Equal(Enumerable.Repeat(new string('#', 10), 8), host.Board());
        Assert.Equal("10", Text("FlagText"));
        // RightButton stores 2, which the manager turns into these two values.
        Assert.Equal((1, 1), (Manager.quickRevealKey, Manager.quickReveal_SingularKey));
    }

    [Fact]
    public void FirstRevealKeepsMinesAwayAndFloodFillsToTheDigits()
    {
        Do("click Play", "l 10 8");

        Dictionary<Vector2, Tile> tiles = Tiles;
        Assert.Equal(40, tiles.Values.Count(t => t.isMine));
        // The first opened cell and all of its neighbours stay free of mines.
        Assert.DoesNotContain(Around(new Vector2(10, 8)).Append(tiles[new Vector2(10, 8)]), t => t.isMine);
        foreach (Vector2 p in tiles.Keys)
        {
            char c = Cell(p);
            int mines = Around(p).Count(t => t.isMine);
            if (char.IsDigit(c)) Assert.Equal(mines, c - '0');
            // An empty opened cell leaves no closed neighbour, since the flood fill opens all of
            // them.
            if (c == '.') Assert.DoesNotContain(Around(p), t => Cell(t.transform.position) == '#');
            if (c == '#') Assert.False(tiles[p].isRevealed);
        }
        Assert.Equal('.', Cell(new Vector2(10, 8)));

        // The reveal's command ran 5 frames; with 50 more, about 0.92 s have passed and the timer
        // shows 0s, and 10 more bring it to about 1.08 s and 1s.
        host.Frames(50);
        Assert.Equal("0s", Text("TimeText"));
        host.Frames(10);
        Assert.Equal("1s", Text("TimeText"));
    }

    [Fact]
    public void RightClickFlagsClosedCellsAndFirstRevealGivesFlagsBack()
    {
        // Right-clicking (1, 0) twice flags it and then unflags it, so one flag is used.
        Do("click Play", "r 0 0", "r 1 0", "r 1 0");
        Assert.Equal('F', Cell(new Vector2(0, 0)));
        Assert.Equal('#', Cell(new Vector2(1, 0)));
        Assert.Equal("39", Text("FlagText"));

        // A left click on a flagged cell neither opens it nor places mines.
        Do("l 0 0");
        Assert.False(Manager.minesGenerated);
        Assert.Equal('F', Cell(new Vector2(0, 0)));

        Do("l 10 8");
        Assert.NotEqual('F', Cell(new Vector2(0, 0)));
        Assert.Equal("40", Text("FlagText"));
        // A right click on an opened cell sets no flag.
        Do("r 10 8");
        Assert.Equal('.', Cell(new Vector2(10, 8)));
        Assert.Equal("40", Text("FlagText"));
    }

    [Fact]
    public void ChordOpensAroundADigitOnlyWhenItsFlagsMatch()
    {
        StartGame();
        Vector2 digit = Digit(false);
        string before = string.Join("\n", host.Board());
        // Without flags the chord changes nothing.
        Do(At("lr", digit));
        Assert.Equal(before, string.Join("\n", host.Board()));

        // Finds the same digit as before, since the board did not change, and flags its mines.
        Digit(true);
        Do(At("lr", digit));
        // Both buttons are held across a frame so the highlight can be checked while the chord is
        // pressed; releasing them opens the cells.
        Input.heldButtons.UnionWith(new[] { 0, 1 });
        host.Frames(1);
        Assert.Equal(digit, (Vector2)Manager.mouseHighlight.transform.position);
        Assert.True(Manager.mouseHighlight.transform.GetChild(0).gameObject.activeSelf);
        Input.heldButtons.Clear();
        host.Frames(5);

        Assert.All(Around(digit), t => Assert.NotEqual('#', Cell(t.transform.position)));
    }

    [Fact]
    public void OneButtonModeChordsOnDigitsAndOffModeNever()
    {
        StartGame("RightButton");
        Vector2 digit = Digit(true);
        Do(At("r", digit));
        Assert.All(Around(digit), t => Assert.NotEqual('#', Cell(t.transform.position)));

        // A new Host for the second mode, since the engine's statics are shared.
        host = new Host();
        StartGame("Off");
        digit = Digit(true);
        Do(At("lr", digit));
        Assert.Contains(Around(digit), t => Cell(t.transform.position) == '#');
    }

    [Fact]
    public void OpeningAMineEndsTheRoundAndShowsMinesAndWrongFlags()
    {
        Do("click Play", "l 10 8");
        Tile[] closedSafe = Tiles.Values.Where(t => !t.isMine && !t.isRevealed).ToArray();
        Vector2 mine = Tiles.Values.First(t => t.isMine).transform.position;
        Do(At("r", closedSafe[0].transform.position));
        // 130 frames plus the commands' frames bring the timer to about 2.4 s, shown as 2s.
        host.Frames(130);
        Do(At("l", mine));
        Assert.True(Manager.isGameOver);
        string time = Text("TimeText");

        // Ten seconds later, clicks on the board change nothing and the timer stays where it
        // stopped.
        host.Frames(600);
        Do(At("l", closedSafe[1].transform.position), At("r", closedSafe[1].transform.position));
        Assert.Equal('#', Cell(closedSafe[1].transform.position));
        // The wrong flag on a safe cell is drawn as a cross once the round is lost.
        Assert.Equal('x', Cell(closedSafe[0].transform.position));
        Assert.All(Tiles.Values.Where(t => t.isMine), t => Assert.Equal('*', Cell(t.transform.position)));
        Assert.Equal(("39", "2s"), (Text("FlagText"), time));
        Assert.Equal(time, Text("TimeText"));
    }

    [Fact]
    public void OpeningEverySafeCellWinsAndFlagsTheMines()
    {
        StartGame(difficulty: "Easier");
        foreach (Tile tile in Tiles.Values.Where(t => !t.isMine))
        {
            // Earlier clicks may open a cell by flood fill, so only cells still closed are
            // clicked.
            if (!tile.isRevealed) Do(At("l", tile.transform.position));
        }
        Assert.True(Manager.hasWon);
        var texts = (Text("FlagText"), Text("TimeText"));

        // After 5 more seconds every mine shows a flag set with the "auto" trigger, while the HUD
        // texts keep the values they had at the win.
        host.Frames(300);
        Assert.All(Tiles.Values.Where(t => t.isMine), t =>
        {
            Assert.Equal('F', Cell(t.transform.position));
            Assert.Equal("auto", t.transform.Find("Flag").GetComponent<Animator>().trigger);
        });
        Assert.Equal("10", texts.Item1);
        Assert.Equal(texts, (Text("FlagText"), Text("TimeText")));
    }

    [Fact]
    public void PauseHoldsTheTimerAndTheBoard()
    {
        Do("click Play", "l 10 8");
        // 3910 frames plus the command's 5 make about 65.2 s, shown as 1m 5s.
        host.Frames(3910);
        Assert.Equal("1m 5s", Text("TimeText"));

        Do("esc");
        Assert.Contains("[Resume]", host.Screen());
        Vector2 closed = Tiles.Keys.First(p => Cell(p) == '#');
        host.Frames(120);
        // While paused, clicks on a closed cell neither open nor flag it, and two seconds pass
        // with the timer held.
        Do(At("l", closed), At("r", closed));
        Assert.Equal('#', Cell(closed));
        Assert.Equal("1m 5s", Text("TimeText"));

        Do("click Resume");
        Assert.DoesNotContain("[Resume]", host.Screen());
        // A middle press opens the pause menu, as esc does.
        Do("m");
        Assert.Contains("[Resume]", host.Screen());
        Do("m", "click Pause", "click Menu");
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
        Assert.Contains("[Play]", host.Screen());
    }
}
