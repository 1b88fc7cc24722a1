// Stand-in for the game's own part of a run (host side): loading its scenes, the local player
// appearing, and the player walking and using what they look at.
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameHost
{
    // Frames between the Airport scene loading and the local player appearing.
    public static int PlayerSpawnDelayFrames = 5;
    public static readonly Vector3 SpawnPoint = new Vector3(0f, 0f, -5f);

    private static IInteractible _hovered;

    static GameHost()
    {
        EngineHost.Resetting += () =>
        {
            PlayerSpawnDelayFrames = 5;
            _hovered = null;
            Character.localCharacter = null;
        };
    }

    public static Character LocalPlayer
    {
        get { return Character.localCharacter != null ? Character.localCharacter : null; }
    }

    // The game builds "Airport"; any other name is an empty scene.
    public static void LoadScene(string name)
    {
        SceneManager.SceneBuilder = AirportScene.Build;
        SceneManager.LoadScene(name);
    }

    // The local player: "Player: Local" with Character, PhotonView, a body collider, afflictions,
    // rope handling and items.
    public static Character SpawnPlayer(bool inAirport)
    {
        GameObject go = new GameObject("Player: Local");
        go.transform.position = SpawnPoint;
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 1f, 0f);
        body.size = new Vector3(0.8f, 2f, 0.8f);
        go.AddComponent<PhotonView>();
        Character ch = go.AddComponent<Character>();
        ch.refs.afflictions = go.AddComponent<CharacterAfflictions>();
        ch.refs.afflictions.character = ch;
        ch.refs.afflictions.m_inAirport = inAirport;
        ch.refs.ropeHandling = go.AddComponent<CharacterRopeHandling>();
        ch.refs.ropeHandling.character = ch;
        ch.refs.items = go.AddComponent<CharacterItems>();
        ch.refs.items.character = ch;
        Character.localCharacter = ch;
        return ch;
    }

    // Moves the local player's feet there; refused (false) while the player may not act.
    public static bool Walk(Vector3 position)
    {
        Character ch = LocalPlayer;
        if (ch == null || !ch.CanDoInput())
            return false;
        ch.transform.position = position;
        return true;
    }

    // The player looks at target and presses use, as the game does: the look lands on the
    // outermost (largest) active collider on or under target that leads to an IInteractible,
    // else on the first IInteractible there; hover moves to it, then IsInteractible decides
    // whether Interact runs. Input is refused while the player may not act. text is null when
    // nothing there can be used, or when no player is there.
    public static (string text, bool allowed) Use(GameObject target)
    {
        Character ch = LocalPlayer;
        IInteractible it = target != null ? LookAt(target) : null;
        if (ch == null || it == null)
            return (null, false);
        if (!ReferenceEquals(_hovered, it))
        {
            if (_hovered is Object o && o != null)
                _hovered.HoverExit();
            _hovered = it;
            it.HoverEnter();
        }
        string text = it.GetInteractionText();
        bool allowed = ch.CanDoInput() && it.IsInteractible(ch);
        if (allowed)
            it.Interact(ch);
        return (text, allowed);
    }

    private static IInteractible LookAt(GameObject target)
    {
        IInteractible best = null;
        float bestVolume = -1f;
        foreach (Collider col in target.GetComponentsInChildren<Collider>())
        {
            if (!col.enabled)
                continue;
            IInteractible it = col.GetComponentInParent<IInteractible>();
            // Interactibles above target are not what the player looks at.
            if (it == null || !((Component)it).transform.IsChildOf(target.transform))
                continue;
            Vector3 size = col.bounds.size;
            float volume = size.x * size.y * size.z;
            if (volume > bestVolume)
            {
                best = it;
                bestVolume = volume;
            }
        }
        return best ?? target.GetComponentInChildren<IInteractible>();
    }
}
