// Stand-in for the game's UI managers (global namespace): GUIManager (window flags), the pause
// menu's main page, the cursor handler and LocalizedText.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public PauseMenuMainPage pauseMenuMainPage;
    public bool windowBlockingInput;
    public bool windowShowingCursor;
    public int promptRefreshCount;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        UpdateWindowStatus();
    }

    // The only game window here is the pause menu: with it closed, nothing blocks input or shows
    // the cursor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWindowStatus()
    {
        bool open = pauseMenuMainPage != null && pauseMenuMainPage.gameObject.activeInHierarchy;
        windowBlockingInput = open;
        windowShowingCursor = open;
    }

    public void RefreshInteractablePrompt()
    {
        promptRefreshCount++;
    }
}

public class PauseMenuMainPage : MonoBehaviour
{
    public Button m_resumeButton;
    public Button m_settingsButton;
    public Button m_quitButton;
}

public class CursorHandler : MonoBehaviour
{
    // In play the cursor is locked and hidden; src's patch frees it while its menu is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

// Writes the translation of its key into the text beside it every frame, so a copied label keeps
// its own text only with this switched off.
public class LocalizedText : MonoBehaviour
{
    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        { "RESUME", "Resume" },
        { "SETTINGS", "Settings" },
        { "QUIT", "Quit" }
    };

    public string index;
    public TextMeshProUGUI tmp;

    private void Update()
    {
        if (tmp == null)
            tmp = GetComponent<TextMeshProUGUI>();
        string text;
        if (tmp != null && index != null)
            tmp.text = English.TryGetValue(index, out text) ? text : index;
    }
}
