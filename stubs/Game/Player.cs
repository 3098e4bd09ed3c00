// Stand-in for the game: Character, Humanoid and Player (the local player: 8×4 inventory, build mode with its placement ghost, placing and removing pieces, hover object, messages).
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    protected bool m_dead;
    public bool IsDead() => m_dead;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class Humanoid : Character
{
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;
    protected Inventory m_inventory;

    protected virtual void Awake()
    {
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
    }

    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_noPlacementCost;
    private long m_playerID = 1L;
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private GameObject m_hovering;
    private GameObject m_lastPlaced;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    private void Update()
    {
        if (InPlaceMode()) UpdatePlacementGhost(false);
    }

    internal void SetPlayerID(long id) => m_playerID = id;
    public long GetPlayerID() => m_playerID;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public GameObject GetHoverObject() => m_hovering;
    public void SetHoverObject(GameObject hover) => m_hovering = hover;
    /// <summary>The object made by the last successful PlacePiece.</summary>
    public GameObject GetLastPlaced() => m_lastPlaced;

    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;

    /// <summary>Enters build mode with the given table (null leaves it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        SetupPlacementGhost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedPiece(Vector2Int p)
    {
        if (!m_buildPieces) return;
        m_buildPieces.SetSelected(p);
        SetupPlacementGhost();
    }

    /// <summary>Rebuilds the ghost of the selected piece: a copy without ZDO, named like its prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost) { Destroy(m_placementGhost); m_placementGhost = null; }
        Piece selected = GetSelectedPiece();
        if (!selected) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(selected.gameObject, GhostPosition(), transform.rotation); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = selected.gameObject.name;
        foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>(true)) collider.isTrigger = true;
    }

    /// <summary>
    /// The ghost stands two units ahead of the player at height zero, unlike the game, which puts
    /// it where the player's aim ray hits the ground or a piece.
    /// </summary>
    private Vector3 GhostPosition() => new Vector3(transform.position.x, 0f, transform.position.z) + transform.forward * 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        // flashGuardStone is ignored, and the ghost only follows the player's pose with no check
        // of whether the spot allows building.
        if (!m_placementGhost) return;
        m_placementGhost.transform.position = GhostPosition();
        m_placementGhost.transform.rotation = transform.rotation;
    }

    public bool HaveRequirements(Piece piece) =>
        m_noPlacementCost || piece.m_resources.All(r => r == null || !r.m_resItem || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    /// <summary>Builds the piece at the pose: checks and consumes its resources (unless noCost), instantiates the prefab and records this player as creator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool noCost)
    {
        m_lastPlaced = null;
        bool free = noCost || m_noPlacementCost;
        if (!free && !HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        // doAttack is ignored here, so no hammer swing is started; the piece is simply
        // instantiated at the given pose.
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece component = placed.GetComponent<Piece>();
        if (component) component.SetCreator(GetPlayerID());
        if (!free)
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (requirement != null && requirement.m_resItem)
                    m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        m_lastPlaced = placed;
    }

    /// <summary>Removes the hovered piece as the hammer does; true when it is gone from the world.</summary>
    public bool RemovePiece()
    {
        Piece piece = m_hovering ? m_hovering.GetComponentInParent<Piece>() : null;
        ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
        if (!piece || !piece.m_canBeRemoved || !view || !view.IsValid()) return false;
        if (!piece.CanBeRemoved()) { Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return false; }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove();
        else
        {
            piece.DropResources();
            view.Destroy();
        }
        return !view.IsValid();
    }
}
