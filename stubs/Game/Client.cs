/*
 * Stand-in for the game client's interface layer and its in-process game server: the connection
 * flow (ConnectToServer sets communityHost, then CharacterSelect.ConnectedToServer; LeaveServer
 * ends with CharacterSelect.LeftServer), the item database and the local inventory, PowerUI's
 * mouse input with its 3D resolver, and a server that keeps every component call it receives and
 * carries out inventory moves. Every method that a plugin patches is declared under its game name
 * and never inlined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using MagicalActual;
using UnityEngine;

namespace ExtUI
{
    public static class InterfaceAPI
    {
        public static string communityHost;
        public static GameObject lastMenuTouched;
        public static Vector3 lastMenuTouchPosition;
        public static readonly Dictionary<int, InventoryItem> gameItems = ItemDatabase();
        public static readonly List<InventoryItem> inventory = new List<InventoryItem>(new InventoryItem[40]);

        private static Dictionary<int, InventoryItem> ItemDatabase()
        {
            Dictionary<int, InventoryItem> items = new Dictionary<int, InventoryItem>();
            items[1] = new InventoryItem(new BaseItem(1, "classweapon", "weapon", "Runemage"), 40);
            items[2] = new InventoryItem(new BaseItem(2, "classweapon", "weapon", "Swordboard"), 45);
            items[3] = new InventoryItem(new BaseItem(3, "classweapon", "weapon", "Archer"), 42);
            items[4] = new InventoryItem(new BaseItem(4, "armor", "head", ""), 12);
            items[5] = new InventoryItem(new BaseItem(5, "armor", "chest", ""), 18);
            items[6] = new InventoryItem(new BaseItem(6, "armor", "feet", ""), 10);
            items[7] = new InventoryItem(new BaseItem(7, "jewelry", "ring", ""), 30);
            items[8] = new InventoryItem(new BaseItem(8, "armor", "head", ""), 25);
            items[9] = new InventoryItem(new BaseItem(9, "consumable", "", ""), 5);
            return items;
        }

        public static PlayerCharacter PCI()
        {
            return PlayerCharacter.Instance;
        }

        public static List<InventoryItem> GetInventory()
        {
            return inventory;
        }

        public static string currentClassName()
        {
            PlayerCharacter player = PlayerCharacter.Instance;
            if (player == null || player.myPlayerAvatar == null) return null;
            foreach (PlayerClass playerClass in player.myPlayerAvatar.GetComponentsInChildren<PlayerClass>(true))
                if (playerClass.isEnabled) return playerClass.GetType().Name;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ConnectToServer(string address)
        {
            communityHost = address;
            CharacterSelect.ConnectedToServer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LeaveServer()
        {
            communityHost = null;
            CharacterSelect.LeftServer();
        }
    }

    public static class CharacterSelect
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ConnectedToServer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LeftServer()
        {
        }
    }

    public sealed class BaseItem
    {
        public int id;
        public string type;
        public string slot;
        public string reqclass;

        public BaseItem(int id, string type, string slot, string reqclass)
        {
            this.id = id;
            this.type = type;
            this.slot = slot;
            this.reqclass = reqclass;
        }
    }

    public sealed class InventoryItem
    {
        public BaseItem baseItem;
        public int sellsfor;
        public int rarity;
        public int attack;
        public int armor;
        public List<int> affixes = new List<int>();

        public InventoryItem(BaseItem baseItem, int sellsfor)
        {
            this.baseItem = baseItem;
            this.sellsfor = sellsfor;
        }
    }
}

namespace PowerUI
{
    public sealed class UIEvent
    {
    }

    public delegate bool Resolve3DHandler(out RaycastHit hit, UIEvent uiEvent);

    /*
     * The mouse reaches PowerUI's 3D menus through OnResolve3D, which answers where the pointer
     * hits; a press and a release each ask it and keep what it answered.
     */
    public static class Input
    {
        public static Resolve3DHandler OnResolve3D;
        public static bool MouseIsDown;
        public static bool LastResolved;
        public static RaycastHit LastHit;

        public static void OnMouseDown(int x, int y)
        {
            Resolve();
            MouseIsDown = true;
        }

        public static void OnMouseUp(int x, int y)
        {
            Resolve();
            MouseIsDown = false;
        }

        private static void Resolve()
        {
            RaycastHit hit = default(RaycastHit);
            LastResolved = OnResolve3D != null && OnResolve3D(out hit, new UIEvent());
            LastHit = hit;
        }
    }
}

namespace LNF.Network
{
    public enum ManageServ
    {
        MOVEITEM = 12
    }

    public sealed class ServerMessage
    {
        public NetEntity Entity;
        public string Component;
        public byte Id;
        public byte[] Payload;
    }

    /*
     * The game server as the client sees it: every component call is kept in Received, and an
     * inventory move swaps the two inventory entries unless Hold keeps the server from answering.
     */
    public static class LocalServer
    {
        public static readonly List<ServerMessage> Received = new List<ServerMessage>();
        public static bool Hold;

        public static void Receive(NetEntity entity, string component, byte id, byte[] payload)
        {
            Received.Add(new ServerMessage { Entity = entity, Component = component, Id = id, Payload = payload });
            if (Hold || component != "PlayerCharacterComponent" || id != (byte)ManageServ.MOVEITEM) return;
            BinaryReader reader = new BinaryReader(new MemoryStream(payload));
            int from = reader.ReadUInt16();
            reader.ReadByte();
            int to = reader.ReadUInt16();
            MoveItem(from, to);
        }

        public static void MoveItem(int from, int to)
        {
            List<ExtUI.InventoryItem> items = ExtUI.InterfaceAPI.inventory;
            if (from < 0 || to < 0 || from >= items.Count || to >= items.Count) return;
            ExtUI.InventoryItem moved = items[from];
            items[from] = items[to];
            items[to] = moved;
        }
    }
}

namespace OrbusLaserPointer
{
    /*
     * The other mod's menu laser, which the UI laser plugin suspends on its server; this stand-in
     * only exists to be enabled and disabled.
     */
    public class MenuLaser : MonoBehaviour
    {
    }
}

/*
 * The Warrior's movement grid: a cell is valid when the box over it (the cell collider's extents,
 * the clearance height, the vertical offset) overlaps no collider outside the ignore list.
 */
public sealed class GridCell
{
    public GameObject cellObject;
    public BoxCollider collider;
}

public class TerrainGrid : MonoBehaviour
{
    private const int CheckMask = ~5174544;
    private readonly Collider[] hits = new Collider[256];
    public float cellHeightClearance = 0.9f;
    public Vector3 spaceCheckYOffset = new Vector3(0f, 1f, 0f);
    public Collider[] ignoreEnemyCols = new Collider[16];
    public int numIgnoreEnemyCols;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCellValid(GridCell cell)
    {
        Vector3 extents = cell.collider.size * 0.5f;
        Vector3 half = new Vector3(extents.x, cellHeightClearance, extents.z);
        Vector3 center = cell.cellObject.transform.TransformPoint(cell.collider.center) + spaceCheckYOffset;
        int count = Physics.OverlapBoxNonAlloc(center, half, hits, cell.cellObject.transform.rotation, CheckMask);
        for (int i = 0; i < count; i++)
            if (Array.IndexOf(ignoreEnemyCols, hits[i], 0, numIgnoreEnemyCols) < 0) return false;
        return true;
    }
}
