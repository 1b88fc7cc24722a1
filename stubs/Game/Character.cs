// Stand-in for the game's player character (global namespace): Character with its refs and data,
// CharacterAfflictions (status bars), CharacterRopeHandling and CharacterItems, as src reads them.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Character : MonoBehaviourPun
{
    // The player this client controls; GameHost sets it when the player appears.
    public static Character localCharacter;

    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data = new CharacterData();

    // How many times a warp RPC reached this character (host side, for tests).
    public int warpCount;

    [Serializable]
    public class CharacterRefs
    {
        public CharacterAfflictions afflictions;
        public CharacterRopeHandling ropeHandling;
        public CharacterItems items;
    }

    // Middle of the body: one unit above the feet (the transform's position).
    public Vector3 Center
    {
        get { return transform.position + Vector3.up; }
    }

    public bool OutOfStamina()
    {
        return data.currentStamina < 0.005f;
    }

    // Patched by src while its menu is open; unpatched the player may always act.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDoInput()
    {
        return true;
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        warpCount++;
    }

    private void OnDestroy()
    {
        if (localCharacter == this)
            localCharacter = null;
    }
}

[Serializable]
public class CharacterData
{
    public float currentStamina = 1f;
    public bool isRopeClimbing;
    public Rope heldRope;
    public int heldRopeSegment = -1;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Drowsy,
        Curse,
        Hot
    }

    public Character character;
    // The airport is a safe place: while set, AddStatus refuses.
    public bool m_inAirport;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        return currentStatuses[(int)statusType];
    }

    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC, bool playEffects, bool notify, bool fromCurse)
    {
        if (m_inAirport || amount <= 0f)
            return false;
        currentStatuses[(int)statusType] += amount;
        return true;
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC, bool decreasedNaturally)
    {
        SetStatus(statusType, currentStatuses[(int)statusType] - amount, true);
    }

    public void AdjustStatus(STATUSTYPE statusType, float amount, bool fromRPC)
    {
        SetStatus(statusType, currentStatuses[(int)statusType] + amount, true);
    }

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus)
    {
        currentStatuses[(int)statusType] = Mathf.Max(0f, amount);
    }
}

public class CharacterRopeHandling : MonoBehaviour
{
    public Character character;
    public bool canInteractWithRope = true;
    public int grabCount;

    // Records the grab on the character: climbing, which rope and which segment.
    [PunRPC]
    public void GrabRopeRpc(PhotonView ropeView, int segmentIndex)
    {
        Character ch = character != null ? character : GetComponent<Character>();
        Rope rope = ropeView != null ? ropeView.GetComponent<Rope>() : null;
        if (ch == null || rope == null)
            return;
        ch.data.isRopeClimbing = true;
        ch.data.heldRope = rope;
        ch.data.heldRopeSegment = segmentIndex;
        grabCount++;
    }
}

public class CharacterItems : MonoBehaviour
{
    public Character character;
    public Optionable<byte> currentSelectedSlot;
    public Item currentItem;
    public int equipCount;

    public void EquipSlot(Optionable<byte> slot)
    {
        currentSelectedSlot = slot;
        // An empty slot means empty hands.
        if (slot.IsNone)
            currentItem = null;
        equipCount++;
    }
}
