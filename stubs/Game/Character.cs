// Stand-in for the game's Character, CharacterData, CharacterRefs, CharacterStats and
// CharacterAnimations (climbing game): the player's climber in a level. Its position is moved only by
// the host's moves (StandInGame); it runs the win check when it arrives at the summit.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();

    /// <summary>True for the climber this client controls.</summary>
    public bool isLocal;
    public bool IsLocal => isLocal;

    public PhotonView photonView => refs != null ? refs.view : null;

    /// <summary>The body's centre; the stand-in has no body, so it is the transform's position.</summary>
    public Vector3 Center => transform.position;

    // Whether the last frame already stood at the summit, so arriving there runs the win check once.
    private bool _wasAtPeak;

    private void Awake()
    {
        AllCharacters.Add(this);
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }

    private void Update()
    {
        MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
        if (handler == null) return;
        bool atPeak = handler.IsAtPeak(Center);
        if (atPeak && !_wasAtPeak) RunWinCheck();
        _wasAtPeak = atPeak;
    }

    /// <summary>Checks the win condition for this character and, when it holds, records the win.</summary>
    internal void RunWinCheck()
    {
        _wasAtPeak = true;
        if (data.dead || refs.stats == null || refs.stats.won) return;
        if (CheckWinCondition(this)) refs.stats.Win();
    }

    /// <summary>A living character standing at the summit has won.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckWinCondition(Character c)
    {
        if (c == null || c.data == null || c.data.dead) return false;
        MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
        return handler != null && handler.IsAtPeak(c.Center);
    }
}

/// <summary>The character's state flags.</summary>
public class CharacterData
{
    public bool dead;
    public bool passedOut;
    /// <summary>Hanging on the wall: set by a climb, cleared at a campfire, at the summit or on death.</summary>
    public bool isClimbingAnything;
}

/// <summary>References to the character's parts.</summary>
public class CharacterRefs
{
    public CharacterStats stats;
    public CharacterAnimations animations;
    public PhotonView view;
}

public class CharacterStats : MonoBehaviour
{
    public bool won;
    private Character character;

    internal void Bind(Character owner)
    {
        character = owner;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Win()
    {
        if (won) return;
        won = true;
        Debug.Log("[Game] " + (character != null ? character.name : "character") + " reached the summit and won the run");
    }
}

public class CharacterAnimations : MonoBehaviour
{
    private Character character;

    /// <summary>The emote now playing ("" when none).</summary>
    public string playingEmote = "";

    internal void Bind(Character owner)
    {
        character = owner;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_PlayRemove(string emoteName)
    {
        playingEmote = emoteName ?? "";
        Debug.Log("[Game] " + (character != null ? character.name : "character") + " plays emote " + playingEmote);
    }
}
