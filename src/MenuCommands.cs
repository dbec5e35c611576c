/*
 * Exposes methods for UI buttons to load the menu (scene 0) or the game (scene 1), quit, and set
 * the GameManager's pause flag, which GameManager applies on its next Update.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class MenuCommands : MonoBehaviour
{
    private GameManager gameManager;
    
    public void Play()
    {
        SceneManager.LoadScene(1);
    }

    public void Quit()
    {
        Application.Quit();
    }

    public void Resume()
    {
        FindObjectOfType<GameManager>().isPaused = false;
    }

    public void Menu()
    {
        SceneManager.LoadScene(0);
    }

    public void Pause()
    {
        if (!gameManager)
        {
            gameManager = FindObjectOfType<GameManager>();
        }

        gameManager.isPaused = true;
    }
}
