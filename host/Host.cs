// Console host example: plays the Unity engine's part for the game's scripts. It makes the assets
// with blank placeholder art, builds the menu and game scenes in code, runs the frames and turns
// typed commands into mouse and key input; the screen is drawn as text from what would render.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Every path ends in Frames, and Screen and Board read only live, active objects, so a value shows
/// on screen only while it sits on an active object.
/// </summary>
public class Host
{
    /// <summary>
    /// One frame of game time; at time scale 1, 60 frames make one second of Time.time.
    /// </summary>
    public const float Step = 1 / 60.0f;
    private const string Usage = "commands: click NAME | l X Y | r X Y | lr X Y | m | esc | an empty line redraws";
    /// <summary>
    /// Board tells an opened cell from a closed one by comparing the renderer colour with these
    /// exact values, which MakeAssets also gives the tile prefab as its revealed colours.
    /// </summary>
    private static readonly Color Revealed = new Color(0.9f, 0.8f, 0.6f), RevealedDark = new Color(0.8f, 0.7f, 0.5f);
    /// <summary>
    /// Board compares renderers' sprites with these by reference: mineSprite draws a mine and
    /// crossSprite a cross.
    /// </summary>
    private readonly Sprite mineSprite = new Sprite { name = "mine" }, crossSprite = new Sprite { name = "cross" };
    /// <summary>
    /// The one rule tile instance handed to TilesManager; the tests check the tilemap's border
    /// cells against it by identity.
    /// </summary>
    private readonly RuleTile ruleTile = new RuleTile();
    private GameObject tilePrefab, dirtParticle;
    /// <summary>
    /// All frames run since construction, the constructor's five included; Main subtracts it from
    /// the wall clock's frame count.
    /// </summary>
    private long framesRun;

    public static void Main()
    {
        var host = new Host();
        var clock = Stopwatch.StartNew();
        Console.Write(host.Screen());
        // Ends on a quit request or at end of input, where ReadLine gives null.
        while (!Application.quitRequested && Console.ReadLine() is string line)
        {
            // The frames that the wall clock has moved on since the last command, so time runs real.
            host.Frames((int)(clock.Elapsed.TotalSeconds / Step - host.framesRun));
            host.Handle(line);
            // After a quit the loop ends with no last redraw.
            if (!Application.quitRequested) Console.Write(host.Screen());
        }
    }

    public Host()
    {
        Engine.Reset();
        GameManager.instance = null; // a new play session starts with fresh statics
        // Runs before any scene has loaded, so these objects are assets: outside the world list,
        // unseen by Find calls and never woken.
        MakeAssets();
        Engine.scenes[0] = BuildMenu;
        Engine.scenes[1] = BuildGame;
        // LoadScene only queues index 0; the first of the five frames below calls BuildMenu and
        // wakes what it made.
        SceneManager.LoadScene(0);
        Frames(5);
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++, framesRun++) Engine.Frame(Step);
    }

    // Holds the line's input for one frame, releases it, then runs a few frames more.
    public void Handle(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Null in the menu scene, which builds no camera, so cell commands there fall through to
        // the usage line.
        Camera cam = Object.FindObjectOfType<Camera>();
        if (w.Length == 0)
        {
            // Runs no frames; Main has already caught up with the clock and then redraws.
            return;
        }
        else if (w is ["click", string name])
        {
            // Only buttons on active objects are found, so a button in a hidden panel can't be
            // clicked. "Settings" names both a panel and a button, and only the button has a
            // Button component; if two shown buttons share a name, the first one found is used.
            Button button = Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.gameObject.name == name);
            if (button == null)
            {
                Console.WriteLine($"no shown button {name}");
                return;
            }
            // Calls the listeners directly rather than through mouse input, then runs the same
            // frames as every other command.
            button.onClick.Invoke();
        }
        else if (w is ["l" or "r" or "lr", string x, string y] && cam && int.TryParse(x, out int cellX) && int.TryParse(y, out int cellY))
        {
            // The game reads the mouse back through the camera, so the cell becomes screen pixels.
            // Example: with the camera at the origin and orthographicSize 5, a pixel is 10/900
            // units, so cell (1, 0) lands at (890, 450).
            Input.mousePosition = cam.WorldToScreenPoint(new Vector3(cellX, cellY));
            // "lr" holds buttons 0 and 1 in the same frame.
            if (w[0].Contains('l')) Input.heldButtons.Add(0);
            if (w[0].Contains('r')) Input.heldButtons.Add(1);
        }
        else if (w is ["m"])
        {
            Input.heldButtons.Add(2);
        }
        else if (w is ["esc"])
        {
            Input.heldKeys.Add(KeyCode.Escape);
        }
        else
        {
            Console.WriteLine(Usage);
            return;
        }
        // In this frame the held input counts as a fresh press for GetMouseButtonDown and
        // GetKeyDown, since the previous frame held nothing. Clearing lets the next frame see the
        // release, and the four frames after it let timed work move on. mousePosition stays where
        // it was. Each command costs five frames, 1/12 s.
        Frames(1);
        Input.heldButtons.Clear();
        Input.heldKeys.Clear();
        Frames(4);
    }

    public string Screen()
    {
        var s = new StringBuilder();
        // Each shown text as its object's name and content, which is how the settings readers come
        // out as "Difficulty: Medium".
        foreach (TextMeshProUGUI text in Object.FindObjectsOfType<TextMeshProUGUI>())
        {
            s.Append($"{text.gameObject.name}: {text.text}   ");
        }
        // Then every shown button's name in brackets, then the board rows.
        s.AppendLine().AppendLine(string.Join(" ", Object.FindObjectsOfType<Button>().Select(b => $"[{b.gameObject.name}]")));
        foreach (string row in Board()) s.AppendLine(row);
        return s.ToString();
    }

    // The board from its top row down, one character a cell.
    public string[] Board()
    {
        Tile[] tiles = Object.FindObjectsOfType<Tile>();
        // The menu scene has no tiles, so it draws no rows.
        if (tiles.Length == 0) return new string[0];
        // Crosses are separate objects placed over cells, found by sprite and matched to a cell by
        // exact position.
        HashSet<Vector2> crosses = Object.FindObjectsOfType<SpriteRenderer>()
            .Where(r => r.sprite == crossSprite).Select(r => (Vector2)r.transform.position).ToHashSet();
        // The board must start at cell (0, 0): its size is the largest coordinate plus one, so 19
        // as the largest x gives 20 columns.
        int width = tiles.Max(t => (int)t.transform.position.x) + 1, height = tiles.Max(t => (int)t.transform.position.y) + 1;
        char[][] rows = Enumerable.Range(0, height).Select(_ => new char[width]).ToArray();
        foreach (Tile tile in tiles)
        {
            Vector2 cell = tile.transform.position;
            SpriteRenderer sr = tile.GetComponent<SpriteRenderer>();
            string hint = tile.GetComponentInChildren<TextMeshPro>().text;
            // Flipped so y 0 is the last row. The first test that holds wins: a shown flag, a
            // cross, the mine sprite, the hint's first character, a revealed colour, else closed.
            // So a flag hides a cross, and hint "3" gives '3'.
            rows[height - 1 - (int)cell.y][(int)cell.x] =
                tile.transform.Find("Flag").gameObject.activeSelf ? 'F'
                : crosses.Contains(cell) ? 'x'
                : sr.sprite == mineSprite ? '*'
                : hint != "" ? hint[0]
                : sr.color == Revealed || sr.color == RevealedDark ? '.' : '#';
        }
        return rows.Select(r => new string(r)).ToArray();
    }

    /// <summary>
    /// A null parent makes a root object; tags matter to FindWithTag, as for FlagText and TimeText.
    /// </summary>
    private static Transform Obj(string name, Transform parent, string tag = "Untagged")
    {
        var g = new GameObject(name) { tag = tag };
        g.transform.parent = parent;
        return g.transform;
    }

    private static Transform Btn(string name, Transform parent, Action click = null)
    {
        Transform t = Obj(name, parent);
        Button button = t.gameObject.AddComponent<Button>();
        // Buttons run by a ButtonClick get no listener here.
        if (click != null) button.onClick.AddListener(click);
        return t;
    }

    private static Transform Text(string name, Transform parent, string tag = "Untagged")
    {
        Transform t = Obj(name, parent, tag);
        t.gameObject.AddComponent<TextMeshProUGUI>();
        return t;
    }

    /// <summary>
    /// Fields set on the result still come before Awake, since LoadScene wakes a scene's behaviours
    /// only after its builder returns.
    /// </summary>
    private static ButtonClick Click(Transform at, ButtonClick._ButtonType type)
    {
        ButtonClick c = at.gameObject.AddComponent<ButtonClick>();
        c.buttonType = type;
        return c;
    }

    private static GameObject Particle(string name, Transform parent = null)
    {
        Transform t = Obj(name, parent);
        t.gameObject.AddComponent<ParticleSystem>();
        return t.gameObject;
    }

    /// <summary>
    /// Builds the prefabs that the game instantiates; all of them are assets (see the constructor),
    /// so only their copies enter the world.
    /// </summary>
    private void MakeAssets()
    {
        GameObject cross = new GameObject("Cross"), mineHighlight = new GameObject("MineHighlight");
        cross.AddComponent<SpriteRenderer>().sprite = crossSprite;
        Particle("MineParticle", mineHighlight.transform);
        dirtParticle = Particle("DirtParticle");

        tilePrefab = new GameObject("Tile");
        tilePrefab.AddComponent<SpriteRenderer>().sprite = new Sprite { name = "tile" };
        Tile tile = tilePrefab.AddComponent<Tile>();
        tile.color_tileDefault = new Color(0.6f, 0.8f, 0.3f);
        tile.color_tileDefault_Dark = new Color(0.5f, 0.7f, 0.25f);
        tile.color_tileRevealed = Revealed;
        tile.color_tileRevealed_Dark = RevealedDark;
        // Eight colours, one for each count, from (0.125, 0, 0.875) for 1 to (1, 0, 0) for 8.
        tile.numberColors = Enumerable.Range(1, 8).Select(i => new Color(i / 8.0f, 0, 1 - i / 8.0f)).ToArray();
        tile.mineColors = new[] { new Color(1, 0, 0), new Color(1, 1, 0), new Color(0.6f, 0, 1) };
        tile.mineSprite = mineSprite;
        tile.flagParticle = Particle("FlagParticle");
        tile.tileParticle = Particle("TileParticle");
        tile.crossPrefab = cross;
        tile.mineHighlight = mineHighlight;
        // Board finds this child and Flag by name: Hint's text gives the digit and Flag's
        // activeSelf gives a flag.
        Obj("Hint", tilePrefab.transform).gameObject.AddComponent<TextMeshPro>();
        GameObject flag = Obj("Flag", tilePrefab.transform).gameObject;
        flag.AddComponent<Animator>();
        flag.SetActive(false);
    }

    private void BuildMenu()
    {
        // Made in the menu scene only; the game scene builds none, and a test expects just one
        // live GameManager after going to the menu and back.
        new GameObject("GameManager").AddComponent<GameManager>();
        Transform canvas = Obj("Canvas", null, "Canvas"), main = Obj("MainMenu", canvas), settings = Obj("Settings", canvas);
        MenuCommands menu = canvas.gameObject.AddComponent<MenuCommands>();
        // The settings panel starts hidden, so at first only the main menu's buttons can be
        // clicked.
        settings.gameObject.SetActive(false);

        Btn("Play", main, menu.Play);
        // Given the main and settings panels as current and new menu; Back below gets the same
        // pair with invert set.
        ButtonClick open = Click(Btn("Settings", main), ButtonClick._ButtonType.menuChanger);
        open.currentMenu = main.gameObject;
        open.newMenu = settings.gameObject;
        Btn("Quit", main, menu.Quit);

        string[] modes = { "Both buttons", "Left button", "Right button", "Off" };
        // Each row becomes a settings button whose ButtonClick changes the named pref by the given
        // method and value.
        var prefs = new (string button, string pref, ButtonClick._PrefChangeMethod method, int value)[]
        {
            ("Easier", "game_difficulty", ButtonClick._PrefChangeMethod.add, -1),
            ("Harder", "game_difficulty", ButtonClick._PrefChangeMethod.add, 1),
            ("BothButtons", "game_quickReveal", ButtonClick._PrefChangeMethod.replace, 0),
            ("LeftButton", "game_quickReveal", ButtonClick._PrefChangeMethod.replace, 1),
            ("RightButton", "game_quickReveal", ButtonClick._PrefChangeMethod.replace, 2),
            ("Off", "game_quickReveal", ButtonClick._PrefChangeMethod.replace, 3),
        };
        foreach (var p in prefs)
        {
            ButtonClick c = Click(Btn(p.button, settings), ButtonClick._ButtonType.prefChanger);
            (c.prefToChange, c.prefChangeMethod, c.prefValue, c.prefMax) = (p.pref, p.method, p.value, 2);
        }
        // Screen prints each reader's object name before its message; modes lists its messages in
        // the order of the quickReveal values 0 to 3 set above.
        foreach (var (name, pref, messages) in new[] { ("Difficulty", "game_difficulty", new[] { "Easy", "Medium", "Hard" }), ("QuickReveal", "game_quickReveal", modes) })
        {
            Transform text = Text(name, settings);
            ButtonClick c = Click(text, ButtonClick._ButtonType.prefReader);
            (c.prefToRead, c.displayText, c.displayMessages) = (pref, text.GetComponent<TextMeshProUGUI>(), messages);
        }

        ButtonClick back = Click(Btn("Back", settings), ButtonClick._ButtonType.menuChanger);
        back.currentMenu = main.gameObject;
        back.newMenu = settings.gameObject;
        back.invert = true;
        back.activateWithMiddleMB = true;
    }

    private void BuildGame()
    {
        // Built while a scene loads, so unlike the assets these objects are live; FlagText and
        // TimeText are tagged with their own names for FindWithTag.
        Transform canvas = Obj("Canvas", null, "Canvas"), pause = Obj("PauseMenu", canvas);
        MenuCommands menu = canvas.gameObject.AddComponent<MenuCommands>();
        Btn("Pause", canvas, menu.Pause);
        Text("FlagText", canvas, "FlagText");
        Text("TimeText", canvas, "TimeText");
        pause.gameObject.SetActive(false);
        Btn("Resume", pause, menu.Resume);
        Btn("Menu", pause, menu.Menu);
        Btn("Quit", pause, menu.Quit);

        TilesManager tiles = new GameObject("TilesManager").AddComponent<TilesManager>();
        // The camera sits on a child of a root CameraRig.
        tiles.mainCam = Obj("Main Camera", Obj("CameraRig", null)).gameObject.AddComponent<Camera>();
        tiles.tilemap = new GameObject("Tilemap").AddComponent<Tilemap>();
        tiles.highlightMask = new GameObject("HighlightMask");
        tiles.mouseHighlight = new GameObject("MouseHighlight");
        // The highlight's first child, which a test reads through GetChild(0).
        Obj("SpaceHint", tiles.mouseHighlight.transform);
        tiles.mouseHighlight.SetActive(false);
        (tiles.tilePrefab, tiles.ruleTile, tiles.dirtParticle) = (tilePrefab, ruleTile, dirtParticle);
    }
}
