// Stand-in for the game's ropes (global namespace): Rope and its segments, anchors, the bone
// visualizer, and the rope items (RopeSpool, RopeTier, RopeShooter) plus PeakSequence.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class Rope : MonoBehaviourPun, IInRoomCallbacks, IPunOwnershipCallbacks
{
    public enum ATTACHMENT
    {
        unattached,
        inSpool,
        anchored
    }

    public const int MaxSegments = 40;
    // Each segment is one unit of rope.
    public const float SegmentLength = 1f;

    public float Segments;
    public bool creatorLeft;
    public bool isClimbable;
    public RopeBoneVisualizer ropeBoneVisualizer;
    public RopeAnchor attachedToAnchor;
    public ATTACHMENT attachmenState;
    // Host side: how many network handlers have run (tests read it).
    public int networkHandlerCalls;

    // Not serialized, so every copy starts with its own empty list.
    private readonly List<Transform> _segments = new List<Transform>();

    public List<Transform> simulationSegments
    {
        get { return _segments; }
    }

    // Adds one segment below the last: a child with a RopeSegment and a collider, up to MaxSegments.
    public void AddSegment()
    {
        if (_segments.Count >= MaxSegments)
            return;
        int i = _segments.Count;
        GameObject go = new GameObject("RopeSegment (" + i + ")");
        go.transform.SetParent(transform, false);
        go.transform.position = transform.position + Vector3.down * ((i + 0.5f) * SegmentLength);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.2f, SegmentLength, 0.2f);
        RopeSegment segment = go.AddComponent<RopeSegment>();
        segment.rope = this;
        _segments.Add(go.transform);
    }

    // Room callbacks while live in a scene (a prefab asset is not).
    private void OnEnable()
    {
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDisable()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    // The network handlers: each treats the rope's creator as gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMasterClientSwitched(Player newMasterClient)
    {
        MarkCreatorLeft();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOwnershipTransfered(PhotonView targetView, Player previousOwner)
    {
        if (targetView == photonView)
            MarkCreatorLeft();
    }

    public void OnOwnershipRequest(PhotonView targetView, Player requestingPlayer)
    {
    }

    public void OnOwnershipTransferFailed(PhotonView targetView, Player senderOfFailedRequest)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerEnteredRoom(Player newPlayer)
    {
        MarkCreatorLeft();
    }

    public void OnPlayerLeftRoom(Player otherPlayer)
    {
    }

    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
    {
    }

    public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
    {
    }

    private void MarkCreatorLeft()
    {
        creatorLeft = true;
        networkHandlerCalls++;
    }
}

public class RopeSegment : GameInteractible
{
    public Rope rope;
    public bool tied;
    public Vector3 tiePoint;

    public void Tie(Vector3 point)
    {
        tied = true;
        tiePoint = point;
    }

    // Only the client that owns the rope's view may climb it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsInteractible(Character interactor)
    {
        PhotonView view = rope != null ? rope.photonView : null;
        return view != null && view.IsMine && rope.isClimbable && interactor != null && !interactor.OutOfStamina();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Character interactor)
    {
        PhotonView view = rope != null ? rope.photonView : null;
        if (view == null || !view.IsMine || interactor == null || interactor.refs.ropeHandling == null)
            return;
        interactor.refs.ropeHandling.GrabRopeRpc(view, rope.simulationSegments.IndexOf(transform));
    }

    public override string GetInteractionText()
    {
        return "Grab";
    }

    public override string GetName()
    {
        return "Rope";
    }
}

public class RopeAnchor : MonoBehaviour
{
    // A ghost anchor is only a placement preview.
    public bool Ghost = true;
    public Transform anchorPoint;
}

public class RopeAnchorWithRope : MonoBehaviour
{
    public GameObject ropePrefab;
    public float ropeSegmentLength = 20f;
    public RopeAnchor anchor;
    public Rope rope;
    public GameObject ropeInstance;
}

public class RopeBoneVisualizer : MonoBehaviour
{
    public Transform StartTransform;
}

public class RopeSpool : MonoBehaviour
{
    public GameObject ropePrefab;
    public bool isAntiRope;
}

public class RopeTier : MonoBehaviour
{
    public GameObject anchorPrefab;
}

public class RopeShooter : MonoBehaviour
{
    public GameObject ropeAnchorWithRopePref;
}

public class PeakSequence : MonoBehaviour
{
    public GameObject ropeAnchorWithRopePref;
}
