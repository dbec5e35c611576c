/*
 * Represents one board cell and turns state set by the tiles manager into visuals frame by frame.
 * The manager writes isMine, isRevealed and IsFlagged. Update reacts by pushing mine counts to
 * neighbours once mines exist, playing the reveal once isRevealed turns true, and showing or
 * hiding the flag child. A coroutine finishes the reveal visuals after the end of the frame.
 * QuickReveal, WrongFlag and AutoFlag are called by the manager for chording, lost games and won
 * games.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using TMPro;

public class Tile : MonoBehaviour
{
    public bool isMine;
    public bool isRevealed;
    public bool isCheckerDark;
    public int adjacentMineCount;

    public int sortingOrder_Default;
    public int sortingOrder_FlaggedOrAdjMine = 2;
    public int sortingOrder_Revealed = 4;
    public TilesManager tilesManager;
    private SpriteRenderer sr;
    private bool isTileSet;
    private bool isTextSet;

    // Get the TMP Component in the Child object
    private TextMeshPro hintText;

    private bool _isFlagged;
    private bool isAutoFlagged;
    public bool IsFlagged
    {
        get
        {
            return _isFlagged;
        }
        set
        {
            // A particle is spawned only when an existing flag is removed, not when one is placed.
            if(_isFlagged != value)
            {
                if (_isFlagged)
                {
                    Instantiate(flagParticle, transform.position, Quaternion.identity);
                }
            }

            _isFlagged = value;
        }
    }

    public GameObject flagParticle;
    public GameObject tileParticle;
    public GameObject crossPrefab;
    public Color color_tileDefault;
    public Color color_tileDefault_Dark;
    public Color color_tileRevealed;
    public Color color_tileRevealed_Dark;
    public Color[] numberColors;
    public Color[] mineColors;
    public Sprite mineSprite;
    public GameObject mineHighlight;

    // Start is called before the first frame update
    void Start()
    {
        sr = GetComponent<SpriteRenderer>();
        hintText = GetComponentInChildren<TextMeshPro>();

        if (isCheckerDark)
        {
            sr.color = color_tileDefault;
        }
        else
        {
            sr.color = color_tileDefault_Dark;
        }
    }

    private void Update()
    {
        if (isRevealed && !isTextSet)
        {
            isTextSet = true;
            RevealTile();
        }

        // Tilemanager SetField func must finish
        if (tilesManager.minesGenerated && !isTileSet)
        {
            // Runs once, after DetermineMines has marked the mines, so each tile contributes its
            // counts exactly one time.
            isTileSet = true;
            SetTile();
        }

        // An auto-flagged tile is left alone, since IsFlagged stays false for it and
        // SetFlag(false) would hide the flag AutoFlag turned on. Revealed unflagged tiles are also
        // skipped so their reveal sorting order is kept.
        if (!isAutoFlagged)
        {
            if (IsFlagged)
            {
                SetFlag(true);
            }
            else if (!isRevealed)
            {
                SetFlag(false);
            }
        }
    }

    private void SetTile()
    {
        // Counts are pushed outward: each mine adds one to every non-mine neighbour, so a safe
        // tile touching three mines ends at 3. Positions are whole grid coordinates because
        // CreateTiles places tiles at (i, j).
        List<Tile> adjList = tilesManager.CheckAdjacency(
            (int)transform.position.x,
            (int)transform.position.y);

        if (isMine)
        {
            foreach (Tile adj in adjList)
            {
                if(!adj.isMine)
                {
                    adj.adjacentMineCount += 1;
                }
            }
        }
    }

    private void RevealTile()
    { 
        // A flagged tile gets neither the particle nor the tilemap change; a safe tile paints
        // ruleTile into the tilemap at its cell.
        if (!IsFlagged)
        {
            ParticleSystem tileParticleSystem = Instantiate(tileParticle, transform.position, Quaternion.identity).GetComponent<ParticleSystem>();
            var tileMain = tileParticleSystem.main;
            tileMain.startColor = sr.color;

            if (!isMine)
            {
                Vector3Int tilePos = Vector3Int.RoundToInt(transform.position);
                tilesManager.tilemap.SetTile(tilePos, tilesManager.ruleTile);
            }
        }

        StartCoroutine(WaitForRevealTile());
    }

    private IEnumerator WaitForRevealTile()
    {
        yield return new WaitForEndOfFrame();

        if (!isMine)
        {
            if (isCheckerDark)
            {
                sr.color = color_tileRevealed;
            }
            else
            {
                sr.color = color_tileRevealed_Dark;
            }

            if (adjacentMineCount > 0)
            {
                // numberColors is indexed by count minus one, so a tile with 3 adjacent mines uses
                // numberColors[2].
                hintText.color = numberColors[adjacentMineCount - 1];
                hintText.text = adjacentMineCount.ToString();
                sr.sortingOrder = sortingOrder_FlaggedOrAdjMine;
            }
            else
            {
                sr.sortingOrder = sortingOrder_Revealed;
            }
        }
        else
        {
            if (!IsFlagged)
            {
                sr.sprite = mineSprite;
                Color randomColor = mineColors[Random.Range(0, mineColors.Length)];
                sr.color = randomColor;

                GameObject mineHighlighted = Instantiate(mineHighlight, transform.position, Quaternion.identity);
                ParticleSystem mineParticle = mineHighlighted.GetComponentInChildren<ParticleSystem>();
                var mineMain = mineParticle.main;
                mineMain.startColor = randomColor;
                // The particle is detached so it keeps playing after the highlight object is
                // destroyed a second later.
                mineParticle.transform.parent = null;

                Destroy(mineHighlighted, 1.0f);
            }
        }
    }

    public void QuickReveal()
    {        
        // Chording: when the number of flagged neighbours equals this tile's count, every
        // unflagged, unrevealed neighbour is flood-filled. For a tile showing 2 with two flagged
        // neighbours the other neighbours open; if a flag sits on a safe tile, a mine is among
        // them and the game is lost.
        if (isRevealed)
        {
            List<Tile> adjList = tilesManager.CheckAdjacency(
                                 (int)transform.position.x,
                                 (int)transform.position.y);

            int adjFlagCount = 0;

            // Check count of flagged tiles
            foreach (Tile adj in adjList)
            {
                if (adj.IsFlagged)
                {
                    adjFlagCount += 1;
                }
            }

            // Flag count mathces value of parent tile
            if (adjFlagCount == adjacentMineCount)
            {
                foreach (Tile adj in adjList)
                {
                    if (!adj.IsFlagged && !adj.isRevealed)
                    {
                        StartCoroutine(tilesManager.WaitForFloodFill(adj.transform.position));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clearing the flag through IsFlagged also spawns the flag particle, and the cross marks the
    /// spot.
    /// </summary>
    public void WrongFlag()
    {
        IsFlagged = false;
        Instantiate(crossPrefab, transform.position, Quaternion.identity);
    }

    private void SetFlag(bool enable)
    {
        // Get flag child object
        transform.Find("Flag").gameObject.SetActive(enable);

        if (enable)
        {
            sr.sortingOrder = sortingOrder_FlaggedOrAdjMine;
        }
        else
        {
            sr.sortingOrder = sortingOrder_Default;
        }
    }

    public void AutoFlag()
    {
        // Shows the flag without setting IsFlagged; the isAutoFlagged check in Update keeps it
        // showing.
        isAutoFlagged = true;

        // Get flag child object
        GameObject flag = transform.Find("Flag").gameObject;
        flag.SetActive(true);
        flag.GetComponent<Animator>().SetTrigger("auto");
    }
}
