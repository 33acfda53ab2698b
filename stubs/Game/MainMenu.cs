// Stand-in for the game's MainMenuMainPage and BoardingPass (climbing game): the main menu's first page
// (a UI object in the Title/MainMenu scenes) and the boarding pass panel whose ascent description the
// race add-on fills in.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MainMenuMainPage : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        Debug.Log("[Game] main menu page shown");
    }
}

public class BoardingPass : MonoBehaviour
{
    /// <summary>The ascent (difficulty) description shown on the pass.</summary>
    public TextMeshProUGUI ascentDesc;
}
