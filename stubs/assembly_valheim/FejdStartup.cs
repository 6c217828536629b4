// Stand-in for Valheim's assembly_valheim: FejdStartup, the main menu scene's controller.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;

    public GameObject m_menuCanvas;
    public GameObject m_mainMenu;
    public Button m_startGameButton;
    public Button m_settingsButton;
    public Button m_quitButton;

    // The last menu button pressed: "StartGame", "Settings" or "Quit".
    public string m_lastPressed;

    public static FejdStartup instance
    {
        get { return m_instance; }
    }

    // Builds the menu: a canvas holding the main menu with its buttons, labels still empty.
    private void Awake()
    {
        m_instance = this;
        m_menuCanvas = new GameObject("GUI", typeof(RectTransform));
        m_menuCanvas.transform.SetParent(transform, false);
        m_menuCanvas.AddComponent<Canvas>();
        m_mainMenu = new GameObject("MainMenu", typeof(RectTransform));
        m_mainMenu.transform.SetParent(m_menuCanvas.transform, false);
        m_startGameButton = AddButton("StartGame");
        m_settingsButton = AddButton("Settings");
        m_quitButton = AddButton("Quit");
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    // Fills in the localized button labels.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SetLabel(m_startGameButton, "$menu_start");
        SetLabel(m_settingsButton, "$menu_settings");
        SetLabel(m_quitButton, "$menu_exit");
    }

    private Button AddButton(string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(m_mainMenu.transform, false);
        Button button = go.AddComponent<Button>();
        button.onClick.AddListener(() => m_lastPressed = name);
        GameBootstrap.AddText(go.transform, "Text");
        return button;
    }

    private static void SetLabel(Button button, string token)
    {
        button.GetComponentInChildren<Text>().text = Localization.instance.Localize(token);
    }
}
