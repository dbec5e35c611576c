/*
 * Builds and runs a minesweeper board: a grid of Tile objects, a tilemap border, camera framing,
 * input, mine placement, flood-fill reveal and the loss and win sequences. Awake pulls its
 * settings from the GameManager through SetField before allocating the grid, so size and mine
 * count come from the stored difficulty. Mines are placed on the first left click, away from the
 * clicked cell and its neighbours, which also starts the timer. Reveals go through
 * WaitForFloodFill, which opens tiles recursively after the end of the frame and then checks for a
 * win; tiles animate the results themselves.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

public class TilesManager : MonoBehaviour
{
    /// <summary>
    /// Indexed [x, y] with each tile at world position (x, y), so rounded world coordinates index
    /// the grid directly.
    /// </summary>
    private Tile[,] grid;
    private Tile activeTile;
    private bool placeCheckerboard;

    public GameObject tilePrefab;
    public GameObject highlightMask;
    public bool minesGenerated;
    public Tilemap tilemap;
    public RuleTile ruleTile;
    public Camera mainCam;
    public bool isGameOver;
    public bool hasWon;

    public GameObject mouseHighlight;
    private GameManager gameManager;
    private int canHighlight;

    /*
    - Zero: Disable highlight. 
    - One: Show highlight. 
    - Two: Show space hint tiles.
    */


    // Inspector Tweaks
    // Game Field
    public int width = 10;
    public int height = 8;
    public int mineAmount = 10;

    // Camera Position/Size
    public Vector3 cameraOffset = new Vector3(0, 0, -10);
    public float cameraZoom = 4;
    public float cameraPosition = 1;

    // Quick-Reveal
    public int quickRevealKey = 1;
    public int quickReveal_SingularKey;

    public GameObject dirtParticle;

    private void Awake()
    {
        gameManager = FindObjectOfType<GameManager>();
        // SetField overwrites width, height, mineAmount and the camera and quick-reveal fields, so
        // it must run before the grid is allocated below.
        gameManager.SetField();

        Application.targetFrameRate = 0;
        grid = new Tile[width, height];
        mainCam.orthographicSize = cameraZoom;
        
        // CamPosition variable twaks the camera position to any side of the grid
        mainCam.transform.parent.position = new Vector3((width - 1) / 2.0f, (height - 1) / 2.0f);
        mainCam.transform.localPosition = new Vector3(cameraPosition, 0, 0) + cameraOffset;

        highlightMask.transform.localScale = new Vector2(width, height);

        CreateTiles();
    }

    private void Update()
    {
        if (!gameManager.isPaused)
        {
            HandleInput();
        }

        // Highlight is applied after the end of the frame, once input has set canHighlight and
        // activeTile.
        StartCoroutine(WaitForHighlight());
    }

    private void CreateTiles()
    {
        GameObject tileParentObj = new GameObject("TileParent");

        #region Generate Tiles
        // placeCheckerboard flips after every tile and once more after each column, so with an
        // even height such as 8 column 0 starts with false and column 1 with true, giving a
        // checker pattern.
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                if (!grid[i, j])
                {
                    Vector2 tilePos = new Vector2(i, j);
                    GameObject tileObj = Instantiate(tilePrefab, tilePos, Quaternion.identity, tileParentObj.transform);

                    Tile tile = tileObj.GetComponent<Tile>();
                    grid[i, j] = tile;
                    
                    // Establish reference to this script to all tiles
                    grid[i, j].tilesManager = this;
                    tile.isCheckerDark = placeCheckerboard;
                    placeCheckerboard = !placeCheckerboard;
                }
            }

            placeCheckerboard = !placeCheckerboard;
        }
        #endregion
        #region Generate Edge Tiles
        // Border cells fill the rows at y = -1 and y = height from x = -1 to x = width, corners
        // included, then the columns at x = -1 and x = width for y from 0 to height - 1.
        for (int i = -1; i <= width; i++)
        {
            Vector3Int tilePos = new Vector3Int(i, 0, 0);

            tilemap.SetTile(tilePos + Vector3Int.down, ruleTile);
            tilemap.SetTile(tilePos + (Vector3Int.up * height), ruleTile);
        }

        for (int i = 0; i < height; i++)
        {
            Vector3Int tilePos = new Vector3Int(0, i, 0);

            tilemap.SetTile(tilePos + Vector3Int.left, ruleTile);
            tilemap.SetTile(tilePos + (Vector3Int.right * width), ruleTile);
        }
        #endregion
    }

    private void DetermineMines(Vector2 clickedTile)
    {
        // Nine cells, the first click and up to eight neighbours, are kept free; on a 10 by 8
        // board at most 71 mines fit.
        int maxMineAmount = width * height - 9;
        
        // Prevent a situation where # of mines >= total tiles
        if(mineAmount > maxMineAmount)
        {
            mineAmount = maxMineAmount;
        }

        List<Vector2> minePositions = new List<Vector2>(); // Stores mine location to make sure no duplicates are generated
        int minesLeftToPlace = mineAmount;

        // Store position of clicked tile's neighbors to prevent first click losing the game
        List<Tile> adjList = CheckAdjacency((int)clickedTile.x, (int)clickedTile.y);
        List<Vector2> adjTilesPos = new List<Vector2>();
        foreach (Tile adj in adjList)
        {
            adjTilesPos.Add(new Vector2((int)adj.transform.position.x, (int)adj.transform.position.y));
        }

        // Positions are drawn at random and redrawn until they avoid the clicked cell, its
        // neighbours and mines already chosen.
        while (minesLeftToPlace >= 1)
        {
            Vector2 minePos = MinePlacementRandomizer();

            // Skip duplicate positions
            while(minePos == clickedTile ||          // Prevent mine on first tile to reveal
                  minePositions.Contains(minePos) || // Prevent duplicates
                  adjTilesPos.Contains(minePos))     // Prevent neighbour mines on first tile to reveal
            {
                minePos = MinePlacementRandomizer();
            }

            minePositions.Add(minePos);
            minesLeftToPlace--;
        }

        // Set Mines from list
        foreach(Vector2 mine in minePositions)
        {
            GetTile(mine.x, mine.y).isMine = true;
        }

        // Tiles wait for this flag before counting their neighbouring mines.
        minesGenerated = true;
    }

    private Vector2 MinePlacementRandomizer()
    {
        int x = Random.Range(0, width);
        int y = Random.Range(0, height);

        return new Vector2(x, y);
    }

    /// <summary>
    /// Returns in-grid neighbours only: eight for an inner cell, five on an edge and three in a
    /// corner.
    /// </summary>
    public List<Tile> CheckAdjacency(int x, int y)
    {
        List<Tile> adjTiles = new List<Tile>();

        // North
        AddToAdjacencyList(x, y + 1, ref adjTiles);
        // North-East
        AddToAdjacencyList(x + 1, y + 1, ref adjTiles);
        // East
        AddToAdjacencyList(x + 1, y, ref adjTiles);
        // South-East
        AddToAdjacencyList(x + 1, y - 1, ref adjTiles);
        // South
        AddToAdjacencyList(x, y - 1, ref adjTiles);
        // South-West
        AddToAdjacencyList(x - 1, y - 1, ref adjTiles);
        // West
        AddToAdjacencyList(x - 1, y, ref adjTiles);
        // North-West
        AddToAdjacencyList(x - 1, y + 1, ref adjTiles);

        return adjTiles;
    }

    private void AddToAdjacencyList(int checkPosX, int checkPosY, ref List<Tile> tileList)
    {
        if (isWithinGrid(checkPosX, checkPosY))
        {
            tileList.Add(grid[checkPosX, checkPosY]);
        }
    }

    private bool isWithinGrid(int x, int y)
    {
        if (x < 0 || x >= width) { return false; }
        if (y < 0 || y >= height) { return false; }

        return true;
    }

    private void HandleInput()
    {
        if (!isGameOver && !hasWon)
        {
            Vector2 mousePos = mainCam.ScreenToWorldPoint(Input.mousePosition);
            // Round x and y for all input, allows formatting correction to align tiles between ScreenToWorldPoint conversion
            mousePos = new Vector2(Mathf.RoundToInt(mousePos.x), Mathf.RoundToInt(mousePos.y));

            // Tiles are centred on whole coordinates, so rounding picks the nearest tile; outside
            // the grid the highlight is turned off.
            if (isWithinGrid((int)mousePos.x, (int)mousePos.y))
            {
                activeTile = GetTile(mousePos.x, mousePos.y);
                canHighlight = 1;

                // A left press counts only while the right button is not held, so pressing both is
                // left to quick reveal.
                if (Input.GetMouseButtonDown(0) && !Input.GetMouseButton(1))
                {
                    if (!activeTile.IsFlagged)
                    {
                        // The first left click places the mines around this cell and starts the
                        // timer; flags set before then are removed and given back to the counter.
                        if (!minesGenerated)
                        {
                            DetermineMines(mousePos);

                            gameManager.PrepareTimer();

                            foreach (Tile tile in grid)
                            {
                                if (tile.IsFlagged)
                                {
                                    tile.IsFlagged = false;
                                    gameManager.remainingFlags += 1;
                                }
                            }
                        }

                        if (!activeTile.isRevealed && !activeTile.IsFlagged)
                        {
                            StartCoroutine(WaitForFloodFill(mousePos));
                        }
                    }
                }
                else if (Input.GetMouseButtonDown(1) && !Input.GetMouseButton(0))
                {
                    if (!activeTile.isRevealed)
                    {
                        activeTile.IsFlagged = !activeTile.IsFlagged;
                        // Placing a flag takes one from remainingFlags and removing one gives it
                        // back.
                        gameManager.remainingFlags += activeTile.IsFlagged ? -1 : 1;
                    }
                }

                // QuickReveal
                if (quickRevealKey == 0)
                {
                    // Mode 0 fires when one button goes down while the other is held; holding both
                    // shows the neighbour hint.
                    bool quickRevealActive = ((Input.GetMouseButton(0) && Input.GetMouseButtonDown(1)) ||
                                               Input.GetMouseButton(1) && Input.GetMouseButtonDown(0));

                    if (Input.GetMouseButton(0) && Input.GetMouseButton(1))
                    {
                        canHighlight = 2;
                    }

                    if (quickRevealActive)
                    {
                        activeTile.QuickReveal();
                    }
                }
                else if (quickRevealKey == 1)
                {
                    // Mode 1 uses the single button quickReveal_SingularKey (0 left, 1 right) on a
                    // revealed numbered tile; mode 2 has no branch, so quick reveal is off.
                    if (Input.GetMouseButton(quickReveal_SingularKey) && activeTile.isRevealed && activeTile.adjacentMineCount > 0)
                    {
                        canHighlight = 2;
                    }

                    if (Input.GetMouseButtonDown(quickReveal_SingularKey) && activeTile.isRevealed && activeTile.adjacentMineCount > 0)
                    {
                        activeTile.QuickReveal();
                    }
                }
            }
            else
            {
                canHighlight = 0;
            }
        }
        else
        {
            canHighlight = 0;
        }
    }

    /// <summary>
    /// canHighlight 1 moves the highlight onto the active tile, 2 also shows its first child as the
    /// neighbour hint, and 0 hides it.
    /// </summary>
    private void Highlight()
    {
        // Show Highlight (Mouse pos)
        if (canHighlight > 0)
        {
            mouseHighlight.SetActive(true);
            mouseHighlight.transform.position = activeTile.transform.position;

            // Show Space Hint
            if (canHighlight == 2)
            {
                mouseHighlight.transform.GetChild(0).gameObject.SetActive(true);
            }
            else // Hide Space Hint
            {
                mouseHighlight.transform.GetChild(0).gameObject.SetActive(false);
            }
        }
        else if (canHighlight == 0) // Disable Highlight
        {
            mouseHighlight.SetActive(false);
        }
    }

    private IEnumerator WaitForHighlight()
    {
        yield return new WaitForEndOfFrame();
        Highlight();
    }

    private Tile GetTile(float x, float y)
    {
        return grid[(int)x, (int)y];
    }

    public IEnumerator WaitForFloodFill(Vector2 mousePos)
    {
        yield return new WaitForEndOfFrame();

        // The dirt particle appears at the current mouse position, which may differ from the
        // filled cell when this comes from a quick reveal.
        Instantiate(dirtParticle, mainCam.ScreenToWorldPoint(Input.mousePosition), Quaternion.identity);

        FloodFill((int)mousePos.x, (int)mousePos.y);

        if(clearedAllMines())
        {
            StartCoroutine(Win());
        }
    }

    /// <summary>
    /// Reveals tiles recursively in all eight directions, stopping at cells already revealed or
    /// flagged and not expanding past numbered cells. A zero tile has no mine neighbours, so a mine
    /// can only be reached by the first call, from a click or a quick reveal.
    /// </summary>
    private void FloodFill(int x, int y)
    {
        if (isWithinGrid(x, y))
        {
            // A mine starts the loss sequence and is marked revealed, so the check below returns
            // on it.
            if (GetTile(x,y).isMine)
            {
                StartCoroutine(GameOver());
                GetTile(x, y).isRevealed = true;
            }

            if (GetTile(x, y).isRevealed || GetTile(x, y).IsFlagged)
            {
                return;
            }

            GetTile(x, y).isRevealed = true;

            if (GetTile(x, y).adjacentMineCount > 0)
            {
                return;
            }

            FloodFill(x, y + 1);
            FloodFill(x + 1, y + 1);
            FloodFill(x + 1, y);
            FloodFill(x + 1, y - 1);
            FloodFill(x, y - 1);
            FloodFill(x - 1, y - 1);
            FloodFill(x - 1, y);
            FloodFill(x - 1, y + 1);
        }
    }

    private IEnumerator GameOver()
    {
        Debug.Log("Game Over");
        isGameOver = true;

        // Waits one second only if at least one flag sits on a safe tile, then crosses out every
        // such flag.
        foreach(Tile tile in grid)
        {
            if(!tile.isMine && tile.IsFlagged)
            {
                yield return new WaitForSeconds(1.0f);
                break;
            }
        }

        foreach (Tile tile in grid)
        {
            if (!tile.isMine && tile.IsFlagged)
            {
                tile.WrongFlag();
            }
        }

        yield return new WaitForSeconds(1.5f);

        // Mines are revealed one at a time with a random pause of 0.05 to 0.15 seconds; each Tile
        // animates its own reveal in Update.
        foreach (Tile tile in grid)
        {
            if (tile.isMine)
            {
                tile.isRevealed = true;

                float randomTime = UnityEngine.Random.Range(0.05f, 0.15f);

                yield return new WaitForSeconds(randomTime);
            }
        }
    }

    // Check if all non-mine tiles are revealed
    private bool clearedAllMines()
    {
        // True once every non-mine tile is revealed; unrevealed mines do not count.
        foreach(Tile tile in grid)
        {
            if(!tile.isRevealed)
            {
                if(!tile.isMine)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private IEnumerator Win()
    {
        Debug.Log("All mines cleared!");
        hasWon = true;

        // Unflagged mines get an animated flag one by one with the same random pause as the loss
        // sequence.
        foreach (Tile tile in grid)
        {
            if (tile.isMine && !tile.IsFlagged)
            {
                tile.AutoFlag();

                float randomTime = UnityEngine.Random.Range(0.05f, 0.15f);

                yield return new WaitForSeconds(randomTime);
            }
        }
    }
}
