// Stand-in for the game's interactables (global namespace): IInteractible, Item and ItemDatabase,
// and the airport kiosks (check-in, invite friends, photobooth) with the members src uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

// Base for the game's own interactables: hover state kept so a run can read it back.
public abstract class GameInteractible : MonoBehaviour, IInteractible
{
    public bool hovered;
    public int interactCount;
    public Character lastInteractor;

    public virtual bool IsInteractible(Character interactor)
    {
        return true;
    }

    public virtual void Interact(Character interactor)
    {
        interactCount++;
        lastInteractor = interactor;
    }

    public void HoverEnter()
    {
        hovered = true;
    }

    public void HoverExit()
    {
        hovered = false;
    }

    public Vector3 Center()
    {
        return transform.position;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    public abstract string GetInteractionText();

    public virtual string GetName()
    {
        return name;
    }
}

public class Item : GameInteractible
{
    // Material property that lights up an interactable's outline.
    public static readonly int PROPERTY_INTERACTABLE = Shader.PropertyToID("_Interactable");

    public ushort itemID;
    public string itemName;

    public override string GetInteractionText()
    {
        return "Pick up";
    }

    public override string GetName()
    {
        return string.IsNullOrEmpty(itemName) ? name : itemName;
    }

    public override void Interact(Character interactor)
    {
        base.Interact(interactor);
        if (interactor != null && interactor.refs.items != null)
            interactor.refs.items.currentItem = this;
    }
}

// The game's item list: item assets by ID (host side: Register, filled as the rope items are made).
public static class ItemDatabase
{
    private static readonly Dictionary<ushort, Item> Items = new Dictionary<ushort, Item>();

    static ItemDatabase()
    {
        EngineHost.Resetting += Items.Clear;
    }

    public static void Register(Item item)
    {
        Items[item.itemID] = item;
    }

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        return Items.TryGetValue(itemID, out item) && item != null;
    }

    public static bool TryGetItem(string itemName, out Item item)
    {
        foreach (Item candidate in Items.Values)
        {
            if (candidate != null && string.Equals(candidate.GetName(), itemName, StringComparison.OrdinalIgnoreCase))
            {
                item = candidate;
                return true;
            }
        }
        item = null;
        return false;
    }
}

public class AirportCheckInKiosk : GameInteractible
{
    public int checkInCount;
    public Character lastCheckedIn;

    public override string GetInteractionText()
    {
        return "Check in";
    }

    public override string GetName()
    {
        return "Gate kiosk";
    }

    // Using the kiosk is a short hold; the stand-in finishes it at once.
    public override void Interact(Character interactor)
    {
        base.Interact(interactor);
        Interact_CastFinished(interactor);
    }

    public void Interact_CastFinished(Character interactor)
    {
        checkInCount++;
        lastCheckedIn = interactor;
        Console.WriteLine("[Game] " + (interactor != null ? interactor.name : "nobody") + " checked in at " + name + ".");
    }
}

public class AirportInviteFriendsKiosk : GameInteractible
{
    public int invitesOpened;

    public override string GetInteractionText()
    {
        return "Invite friends";
    }

    public override void Interact(Character interactor)
    {
        base.Interact(interactor);
        invitesOpened++;
    }
}

public class AirportPhotoboothKiosk : MonoBehaviour
{
    public Transform insidePlaneTf;
    public GameObject screen;
    public Camera displayCamera;
    public bool inPhotobooth;
    public int updateCount;

    // The game's own inside test, which src's patch replaces: unpatched, the booth reads empty and
    // its display camera stays off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        updateCount++;
        inPhotobooth = false;
        if (displayCamera != null)
            displayCamera.enabled = false;
    }
}
