/*
 * Keeps one persistent game controller across scene loads that configures the board, counts time
 * and flags, and toggles pause. A TilesManager calls SetField from its Awake to receive its size,
 * mine count, camera and quick-reveal settings from PlayerPrefs, and calls PrepareTimer on the
 * first reveal. In a game scene, Update stops the timer once the board reports a loss or win,
 * otherwise refreshes the on-screen texts, and applies the pause state; in the menu scene it
 * clears pause and counters.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

public class GameManager : MonoBehaviour
{
    public bool isPaused;
    public GameObject pauseMenu;
    private TilesManager tilesManager;

    public int remainingFlags;
    public int elapsedTime;
    private TextMeshProUGUI flagText;
    private TextMeshProUGUI timeText;

    public string canvasTag = "Canvas";
    public string pauseMenuName = "PauseMenu";

    public string difficultyPref = "game_difficulty";
    public string quickRevealPref = "game_quickReveal";

    public string flagTextTag = "FlagText";
    public string timeTextTag = "TimeText";

    private bool isTimerReset;

    public static GameManager instance;

    /// <summary>
    /// The first instance is kept and survives scene loads; any later copy destroys itself before
    /// touching the difficulty preference.
    /// </summary>
    private void Awake()
    {
        if (instance != null)
        {
            Destroy(this.gameObject);
            return;
        }
        else
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        // Medium (1) is the default difficulty when none has been stored yet.
        if (!PlayerPrefs.HasKey(difficultyPref))
        {
            PlayerPrefs.SetInt(difficultyPref, 1);
        }
    }

    private void Update()
    {
        // Is not Main Menu Scene
        if (SceneManager.GetActiveScene().buildIndex > 0)
        {
            // tilesManager is only set by SetField, so a game scene relies on its TilesManager
            // having called SetField first. After a loss or win the counters are zeroed each frame
            // but SetUI is skipped, so the texts keep their final values.
            if (tilesManager.isGameOver || tilesManager.hasWon)
            {
                isTimerReset = true;
                ResetTimer();
            }

            if (!isTimerReset)
            {
                SetUI();
            }

            Pause();
        }
        // Is Main Menu Scene
        else
        {
            // Returning to the menu clears isTimerReset so the next game's UI updates again.
            isPaused = false;
            isTimerReset = false;
            ResetTimer();
        }
    }

    private void Pause()
    {
        // Pausing is applied every frame from isPaused, so setting isPaused from elsewhere, as the
        // menu buttons do, takes effect here on the next frame.
        if (Input.GetMouseButtonDown(2) || Input.GetKeyDown(KeyCode.Escape))
        {
            isPaused = !isPaused;
        }

        if (isPaused)
        {
            Time.timeScale = 0.0f;
            pauseMenu.SetActive(true);
        }
        else
        {
            Time.timeScale = 1.0f;
            pauseMenu.SetActive(false);
        }
    }

    public void SetField()
    {
        tilesManager = FindObjectOfType<TilesManager>();
        pauseMenu = GameObject.FindWithTag(canvasTag).transform.Find(pauseMenuName).gameObject;
        flagText = GameObject.FindWithTag(flagTextTag).GetComponent<TextMeshProUGUI>();
        timeText = GameObject.FindWithTag(timeTextTag).GetComponent<TextMeshProUGUI>();
        
        // Difficulty
        int difficulty = PlayerPrefs.GetInt(difficultyPref);
        // A difficulty value outside 0 to 2 leaves every setting at zero.
        int width = 0; int height = 0; int mineAmount = 0; int cameraSetting = 0;
        float cameraZoom = 0.0f;

        switch (difficulty)
        {
            case 0: // Easy
                width = 10; height = 8; mineAmount = 10; cameraZoom = 4.0f; cameraSetting = 1;
                break;
            case 1: // Medium
                width = 20; height = 16; mineAmount = 40; cameraZoom = 8.0f; cameraSetting = 2;
                break;
            case 2: // Hard
                width = 30; height = 24; mineAmount = 100; cameraZoom = 12.0f; cameraSetting = 3;
                break;
        }

        // Tilemanager Fields
        tilesManager.width = width;
        tilesManager.height = height;
        tilesManager.mineAmount = mineAmount;
        tilesManager.cameraZoom = cameraZoom;
        tilesManager.cameraPosition = cameraSetting;

        // Quick Reveal Setting
        SetQuickRevealKey();

        // The flag counter starts at the mine count and goes down by one for each flag placed.
        remainingFlags = mineAmount;
    }
    
    private void SetQuickRevealKey()
    {
        // Stored values map to quickRevealKey 0 (chord with both buttons), 1 (one button, with
        // setting_singular 0 for left and 1 for right) or 2 (off); a missing key reads as 0.
        int quickReveal = PlayerPrefs.GetInt(quickRevealPref);

        int setting = 0; int setting_singular = 0;

        switch(quickReveal)
        {
            case 0: // Enabled (both buttons)
                setting = 0;
                break;
            case 1: // Enabled (single: LMB)
                setting = 1; setting_singular = 0;
                break;
            case 2: // Enabled (single: RMB)
                setting = 1; setting_singular = 1;
                break;
            case 3://Disabled (none)
                setting = 2;
                break;
        }

        // Tilemanager Field
        tilesManager.quickRevealKey = setting;
        tilesManager.quickReveal_SingularKey = setting_singular;
    }

    public void PrepareTimer()
    {
        // Timer adds one second per call, first after one second, until ResetTimer cancels it.
        InvokeRepeating("Timer", 1.0f, 1.0f);
    }

    private void Timer()
    {
        elapsedTime += 1;
    }

    private void ResetTimer()
    {
        CancelInvoke("Timer");
        remainingFlags = 0;
        elapsedTime = 0;
    }

    private void SetUI()
    {
        flagText.text = remainingFlags.ToString();

        System.TimeSpan time = System.TimeSpan.FromSeconds(elapsedTime);
        // Seconds are left out on whole minutes except at zero: 65 s shows "1m 5s", 60 s shows "1m
        // " and 0 s shows "0s".
        string secondDisplay = time.Seconds > 0 || time.TotalSeconds < 1 ? time.Seconds.ToString() + "s" : "";
        string minuteDisplay = time.Minutes > 0 ? time.Minutes.ToString() + "m " : "";
        string hourDisplay = time.Hours > 0 ? time.Hours.ToString() + "h " : "";
        string timerText = hourDisplay + minuteDisplay + secondDisplay;

        timeText.text = timerText;
    }
}
