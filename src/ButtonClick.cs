/*
 * Drives a UI button in one of three modes chosen in the inspector: swapping which of two menu
 * objects is active, writing an integer to PlayerPrefs, or showing a message picked by a stored
 * integer. Start wires the click listener for the first two modes. When activateWithMiddleMB is
 * set, Update lets the middle mouse button or Escape fire the same action. The reader mode has no
 * listener and refreshes its text every frame, so a value written by a changer button shows up on
 * the next frame.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ButtonClick : MonoBehaviour
{
    private Button button;

    public enum _ButtonType { menuChanger, prefChanger, prefReader }
    public _ButtonType buttonType;

    public bool activateWithMiddleMB;

    [Header("Menu Changer")]
    public GameObject currentMenu;
    public GameObject newMenu;
    public bool invert;

    public enum _PrefChangeMethod { add, replace }
    [Header("Pref Changer")]
    public _PrefChangeMethod prefChangeMethod;
    public string prefToChange;
    public int prefValue;
    public int prefMin;
    public int prefMax;

    [Header("Pref Reader")]
    public string prefToRead;
    public TextMeshProUGUI displayText;
    public string[] displayMessages;

    /// <summary>
    /// Only menuChanger and prefChanger get a click listener; a prefReader button does nothing when
    /// clicked.
    /// </summary>
    void Start()
    {
        button = GetComponent<Button>();

        if (buttonType == _ButtonType.menuChanger)
        {
            AddListener_ChangeMenu();
        }
        else if (buttonType == _ButtonType.prefChanger)
        {
            AddListener_ChangePref();
        }
    }

    private void AddListener_ChangeMenu()
    {
        button.onClick.AddListener(() =>
        {
            ChangeActiveMenu();
        });
    }

    /// <summary>
    /// With invert false the current menu is hidden and the new one shown; with invert true the
    /// same button shows currentMenu and hides newMenu instead.
    /// </summary>
    private void ChangeActiveMenu()
    {
        currentMenu.SetActive(invert);
        newMenu.SetActive(!invert);
    }

    private void AddListener_ChangePref()
    {
        button.onClick.AddListener(() =>
        {
            ChangePrefs();
        });
    }

    private void ChangePrefs()
    {
        if (prefChangeMethod == _PrefChangeMethod.add)
        {
            int currentPrefValue = PlayerPrefs.GetInt(prefToChange);

            // The step is dropped, not clamped, when the sum leaves prefMin..prefMax: with a
            // stored 2, prefValue 1 and prefMax 2, the sum 3 is rejected and 2 stays.
            if (currentPrefValue + prefValue > prefMax || currentPrefValue + prefValue < prefMin)
            {
                return;
            }

            PlayerPrefs.SetInt(prefToChange, currentPrefValue + prefValue);
        }
        else if (prefChangeMethod == _PrefChangeMethod.replace)
        {
            // Replace writes prefValue as is, without the min/max check.
            PlayerPrefs.SetInt(prefToChange, prefValue);
        }
    }

    private void Update()
    {
        if (activateWithMiddleMB)
        {
            // Button index 2 is the middle mouse button; Escape fires the same action.
            if (Input.GetMouseButtonDown(2) || Input.GetKeyDown(KeyCode.Escape))
            {
                if (buttonType == _ButtonType.menuChanger)
                {
                    ChangeActiveMenu();
                }
                else if (buttonType == _ButtonType.prefChanger)
                {
                    ChangePrefs();
                }
            }
        }

        if (buttonType == _ButtonType.prefReader)
        {
            ReadPrefs();
        }
    }

    private void ReadPrefs()
    {
        // The stored value less prefMin is used as an index; for example a stored 2 with prefMin 1
        // shows displayMessages[1], so the array needs an entry for every reachable value.
        string displayMessage = displayMessages[PlayerPrefs.GetInt(prefToRead) - prefMin];
        displayText.SetText(displayMessage);
    }
}
