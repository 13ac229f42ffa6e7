/*
 * Stand-in for the game client's player, classes, monsters and network entities. PlayerRig.Build
 * makes the local player's scene as the game does after login: PlayerRigv3 with its two
 * controllers (Grabber, tracked controller, UI laser) and the class weapons in hand, the Avatar
 * with its HUD and class components, the PlayerCharacter with its player menu and network entity,
 * and a starting inventory. The player menu reads its markup from a TextAsset in InitMenu, and a
 * click on a menu element runs the SendMessage calls of the script function it names. Every
 * method that a plugin patches is declared under its game name and never inlined.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ExtUI;
using LNF.Network;
using UnityEngine;

namespace MagicalActual
{
    public class NetEntity
    {
        public int entityId;

        public void CallServerComponent(string component, byte id, Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            write(writer);
            writer.Flush();
            LocalServer.Receive(this, component, id, stream.ToArray());
        }
    }

    public class PlayerCharacter : MonoBehaviour
    {
        public static PlayerCharacter Instance;
        public PlayerAvatar myPlayerAvatar;
        public NetEntity myEntity;
        public TextAsset playerMenuText;
        public string menuHtml;
        public bool menuOpen;

        private void Awake()
        {
            Instance = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitMenu()
        {
            menuHtml = playerMenuText.text;
            menuOpen = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClosePlayerMenu()
        {
            menuOpen = false;
        }

        /// <summary>
        /// Presses the open menu's element whose text is label: the script function named in its
        /// onmousedown runs, which here means its InterfaceAPI.PCI().SendMessage calls. False when
        /// the menu is closed or has no such element.
        /// </summary>
        public bool ClickMenu(string label)
        {
            if (!menuOpen || menuHtml == null) return false;
            int text = menuHtml.IndexOf(">" + label + "<", StringComparison.Ordinal);
            if (text < 0) return false;
            int tag = menuHtml.LastIndexOf('<', text);
            Match handler = Regex.Match(menuHtml.Substring(tag, text - tag), "onmousedown=['\"]([^'\"]+)['\"]");
            if (!handler.Success) return false;
            int start = menuHtml.IndexOf("function " + handler.Groups[1].Value + "(", StringComparison.Ordinal);
            if (start < 0) return false;
            int end = menuHtml.IndexOf("\n}", start, StringComparison.Ordinal);
            string body = menuHtml.Substring(start, (end < 0 ? menuHtml.Length : end) - start);
            foreach (Match call in Regex.Matches(body, @"InterfaceAPI\.PCI\(\)\.SendMessage\('([^']+)'\)"))
                InterfaceAPI.PCI().SendMessage(call.Groups[1].Value);
            return true;
        }
    }

    public class PlayerAvatar : MonoBehaviour
    {
        public bool localControl;
        public int playerDbId;
        public GameObject playerHud;
        public GameObject superBar;
        public GameObject classBar;
        public GameObject staminaBar;
    }

    public class PlayerClass : MonoBehaviour
    {
        public bool isEnabled;

        /// <summary>
        /// Moves a held weapon under the other controller of the rig and gives it that hand's
        /// native grip pose.
        /// </summary>
        protected static void MoveToOtherHand(GameObject weapon)
        {
            if (weapon == null) return;
            Transform controller = weapon.transform.parent;
            bool right = controller.name == "Controller (right)";
            Transform other = controller.parent.Find(right ? "Controller (left)" : "Controller (right)");
            weapon.transform.SetParent(other, false);
            PlayerRig.Hold(weapon, !right);
        }
    }

    public class Runemage : PlayerClass
    {
        public GameObject wand;
        private GameObject wandTip;
        private NetEntity myEntity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchWeaponHand()
        {
            MoveToOtherHand(wand);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void castPreparedSpell()
        {
            Vector3 tip = wandTip.transform.position;
            myEntity.CallServerComponent("Runemage", 1, delegate(BinaryWriter writer)
            {
                writer.Write(tip.x);
                writer.Write(tip.y);
                writer.Write(tip.z);
            });
        }
    }

    public class Archer : PlayerClass
    {
        public GameObject thisBow;
        public Transform handlePoint;
        public bool arrowNotched;
        public GameObject shotRatingIndicator;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchWeaponHand()
        {
            MoveToOtherHand(thisBow);
        }
    }

    public class Orbhealer : PlayerClass
    {
        public GameObject leftBow;
    }

    public class Swordboard : PlayerClass
    {
        public GameObject sword;
        public GameObject shield;
        public GameObject primaryController;
        public Transform playerHead;
        public bool isLocallyControlled;
        public bool primaryActive;
        /// <summary>
        /// The swing direction the game's own detection found (0 right, 1 left, 2 up, 3 down), set
        /// by whoever drives the stand-in; -1 while no swing is pending.
        /// </summary>
        public int detectedSwing = -1;
        public int reportedDirection = -1;
        private int swingDirection;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (detectedSwing < 0) return;
            swingDirection = detectedSwing;
            detectedSwing = -1;
            reportedDirection = GetDirection();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetDirection()
        {
            return swingDirection;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchWeaponHand()
        {
            MoveToOtherHand(sword);
            MoveToOtherHand(shield);
            primaryController = sword.transform.parent.gameObject;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisablePrimaryWeapon()
        {
            primaryActive = false;
            sword.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            primaryActive = false;
        }
    }

    public class OrbusTrackedController : MonoBehaviour
    {
        public bool triggerPressed;
        public int hapticPulses;

        public void HapticPulse(int durationMicroSeconds, float strength)
        {
            hapticPulses++;
        }
    }

    public class Grabber : MonoBehaviour
    {
        public OrbusTrackedController myController;
        public GameObject myUILaser;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (myController == null) myController = GetComponent<OrbusTrackedController>();
        }
    }

    public class Monster : MonoBehaviour
    {
        public bool isDead;
        public int hitPoints = 100;
        public int maxHitPoints = 100;
        public bool isPlayer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            hitPoints = maxHitPoints;
        }

        public void Die()
        {
            hitPoints = 0;
            isDead = true;
            SendMessage("MonsterDeath", SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// The Warrior's extra hit volume around a target: it follows its monster each physics step
    /// and lets go of it when told the monster died.
    /// </summary>
    public class WarriorCollisionBox : MonoBehaviour
    {
        public Monster targetMonster;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignMonster(Monster monster)
        {
            targetMonster = monster;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (targetMonster != null) transform.position = targetMonster.transform.position;
        }

        public void MonsterDied()
        {
            targetMonster = null;
        }
    }

    public class OrbusNetManager : MonoBehaviour
    {
        public static OrbusNetManager Instance;
        public string currentZoneName;

        private void Awake()
        {
            Instance = this;
        }
    }

    /// <summary>
    /// Builds the local player's scene and starting inventory.
    /// </summary>
    public static class PlayerRig
    {
        public static PlayerCharacter Build(string playerClass)
        {
            GameObject rig = new GameObject("PlayerRigv3");
            Transform head = Child(rig, "Camera (head)", new Vector3(0f, 1.6f, 0f)).transform;
            GameObject right = Controller(rig, "Controller (right)", 0.25f);
            GameObject left = Controller(rig, "Controller (left)", -0.25f);

            GameObject avatarObject = Child(rig, "Avatar", Vector3.zero);
            PlayerAvatar avatar = avatarObject.AddComponent<PlayerAvatar>();
            avatar.localControl = true;
            avatar.playerDbId = 7001;
            avatar.playerHud = Child(avatarObject, "PlayerHud", new Vector3(0f, 1.1f, 0.45f));
            avatar.superBar = Child(avatar.playerHud, "SuperBar", new Vector3(0f, 0.05f, 0f));
            avatar.classBar = Child(avatar.playerHud, "ClassBar", Vector3.zero);
            avatar.staminaBar = Child(avatar.playerHud, "StaminaBar", new Vector3(0f, -0.05f, 0f));
            avatarObject.AddComponent<Monster>().isPlayer = true;

            NetEntity entity = new NetEntity { entityId = 1 };
            Runemage mage = Child(avatarObject, "Runemage", Vector3.zero).AddComponent<Runemage>();
            mage.wand = Weapon(right, "Wand", true);
            Set(mage, "wandTip", Child(mage.wand, "WandTip", new Vector3(0f, 0f, 0.3f)));
            Set(mage, "myEntity", entity);

            Archer archer = Child(avatarObject, "Archer", Vector3.zero).AddComponent<Archer>();
            archer.thisBow = Weapon(right, "Bow", true);
            archer.handlePoint = Child(archer.thisBow, "BowHandle", new Vector3(0f, 0.02f, 0f)).transform;
            archer.shotRatingIndicator = Child(right, "ShotRating", new Vector3(0f, 0.1f, 0.1f));

            Orbhealer healer = Child(avatarObject, "Orbhealer", Vector3.zero).AddComponent<Orbhealer>();
            healer.leftBow = Weapon(left, "Gun", false);

            Swordboard board = Child(avatarObject, "Swordboard", Vector3.zero).AddComponent<Swordboard>();
            board.sword = Weapon(right, "Sword", true);
            board.shield = Weapon(left, "Shield", false);
            BoxCollider block = Child(board.shield, "ShieldBox", new Vector3(0f, 0f, 0.12f)).AddComponent<BoxCollider>();
            block.size = new Vector3(0.45f, 0.55f, 0.05f);
            board.primaryController = right;
            board.playerHead = head;
            board.isLocallyControlled = true;
            board.primaryActive = true;

            foreach (PlayerClass each in avatarObject.GetComponentsInChildren<PlayerClass>(true))
                each.isEnabled = each.GetType().Name == playerClass;

            GameObject characterObject = new GameObject("PlayerCharacter");
            PlayerCharacter character = characterObject.AddComponent<PlayerCharacter>();
            character.myPlayerAvatar = avatar;
            character.myEntity = entity;
            using (StreamReader reader = new StreamReader(typeof(PlayerRig).Assembly.GetManifestResourceStream("PlayerMenu.html")))
                character.playerMenuText = new TextAsset(reader.ReadToEnd());

            new GameObject("OrbusNetManager").AddComponent<OrbusNetManager>();
            FillInventory();
            return character;
        }

        private static void FillInventory()
        {
            int[] equipped = { 4, 5, 6, 7, 1, -1, -1, -1, -1, 2 };
            for (int slot = 0; slot < InterfaceAPI.inventory.Count; slot++) InterfaceAPI.inventory[slot] = null;
            for (int slot = 0; slot < equipped.Length; slot++)
                if (equipped[slot] > 0) InterfaceAPI.inventory[slot] = Item(equipped[slot]);
            InterfaceAPI.inventory[30] = Item(8);
            InterfaceAPI.inventory[31] = Item(3);
            InterfaceAPI.inventory[32] = Item(9);
        }

        public static InventoryItem Item(int id)
        {
            return new InventoryItem(InterfaceAPI.gameItems[id].baseItem, InterfaceAPI.gameItems[id].sellsfor);
        }

        /// <summary>
        /// Gives a weapon the native grip pose of the hand that holds it.
        /// </summary>
        internal static void Hold(GameObject weapon, bool rightHand)
        {
            weapon.transform.localPosition = new Vector3(0f, -0.03f, 0.06f);
            weapon.transform.localRotation = Quaternion.Euler(40f, rightHand ? 5f : -5f, 0f);
        }

        private static GameObject Controller(GameObject rig, string name, float side)
        {
            GameObject controller = Child(rig, name, new Vector3(side, 1.2f, 0.3f));
            OrbusTrackedController tracked = controller.AddComponent<OrbusTrackedController>();
            GameObject laser = Child(controller, "UILaser", new Vector3(0f, 0f, 0.05f));
            controller.AddComponent<OrbusLaserPointer.MenuLaser>();
            Grabber grabber = controller.AddComponent<Grabber>();
            grabber.myController = tracked;
            grabber.myUILaser = laser;
            return controller;
        }

        private static GameObject Weapon(GameObject controller, string name, bool rightHand)
        {
            GameObject weapon = Child(controller, name, Vector3.zero);
            Hold(weapon, rightHand);
            return weapon;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
