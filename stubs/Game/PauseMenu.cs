// Stand-in for the game's pause menu (climbing game): Escape in a level opens it; "Resume" closes it and
// "Main menu" leaves the online room and goes back to the title scene.
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PauseMenuHandler : MonoBehaviour
{
    private GameObject _panel;

    public bool IsOpen { get { return _panel != null && _panel.activeSelf; } }

    private void Awake()
    {
        GameObject canvasGo = new GameObject("PauseMenuCanvas", typeof(RectTransform));
        canvasGo.transform.SetParent(transform, false);
        canvasGo.AddComponent<Canvas>().sortingOrder = 100;
        _panel = new GameObject("PauseMenu", typeof(RectTransform));
        _panel.transform.SetParent(canvasGo.transform, false);
        AddButton("PauseResume", "Resume", () => _panel.SetActive(false));
        AddButton("PauseMainMenu", "Main menu", ReturnToMainMenu);
        _panel.SetActive(false);
    }

    private void AddButton(string name, string label, UnityEngine.Events.UnityAction onClick)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_panel.transform, false);
        go.AddComponent<Image>();
        go.AddComponent<Button>().onClick.AddListener(onClick);
        GameObject text = new GameObject("Label", typeof(RectTransform));
        text.transform.SetParent(go.transform, false);
        text.AddComponent<TextMeshProUGUI>().text = label;
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) _panel.SetActive(!_panel.activeSelf);
    }

    /// <summary>Leaves the run: out of the online room, back to the title scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnToMainMenu()
    {
        _panel.SetActive(false);
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        Debug.Log("[Game] pause menu: back to the main menu");
        SceneManager.LoadScene("Title");
    }
}
