/*
 * Records each character's equipped gear per class weapon in an XML file in the BepInEx config
 * folder, and puts that gear back by sending item-move requests to the server one at a time.
 * Update polls the client through reflection every 0.2 seconds, waits for a class-weapon change to
 * settle, and drives a restore state machine that sends one move and waits for it to be confirmed
 * before sending the next. SaveCurrent and RestoreCurrent are the on-demand entry points. The
 * connection hooks clear all per-session state and turn the plugin on only when both the requested
 * address and the client's community host resolve to Host on Port. Items are matched by a text
 * signature built from the base id and the listed stat fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using BepInEx;
using BepInEx.Configuration;
using ExtUI;
using HarmonyLib;
using MagicalActual;
using UnityEngine;

namespace MiveTia
{
  [BepInPlugin("tordatro.loadouts", "TordaTro Loadouts", "0.3.5")]
  public sealed class Plugin : BaseUnityPlugin
  {
    internal static Plugin Instance;
    private const string Host = "mod.tordatro.example";
    private const int Port = 3000;
    /// <summary>
    /// Inventory indices below this are treated as equipment; FindSource first searches for a
    /// source item at this index and above.
    /// </summary>
    private const int EquippedSlots = 30;
    /// <summary>
    /// Saving and restoring only touch slots 0 to 19, and always skip 4 and 9, which ReadContext
    /// reads as the class-weapon slots.
    /// </summary>
    private const int SupportedEquipmentSlots = 20;
    /// <summary>
    /// Caps the move requests sent during one restore, so a loop of moves that never completes
    /// still stops.
    /// </summary>
    private const int MaxMoves = 48;
    private const float SettleSeconds = 0.8f;
    private const float MoveTimeoutSeconds = 2.5f;
    private const BindingFlags AllInstance =
      BindingFlags.Instance | BindingFlags.Public |
      BindingFlags.NonPublic;
    private const BindingFlags AllStatic =
      BindingFlags.Static | BindingFlags.Public |
      BindingFlags.NonPublic;
    /// <summary>
    /// Fields appended to a signature in this fixed order; changing the list or its order changes
    /// every signature, so saved loadouts would no longer match.
    /// </summary>
    private static readonly string[] IdentityFields =
    {
      "rarity", "perfect", "attack", "armor", "intellect", "strength", "crit",
      "defense", "magdefense", "vitality", "wisdom", "regen", "speed", "luck",
      "affixes", "mutations", "enchantments", "enchantment", "parts", "quality",
      "level", "itemLevel", "bonusType"
    };

    /// <summary>
    /// Keyed by SaveKey, so each character and class-weapon signature has at most one loadout;
    /// saving again replaces it.
    /// </summary>
    private readonly Dictionary<string, Loadout> saved =
      new Dictionary<string, Loadout>(StringComparer.Ordinal);

    private ConfigEntry<bool> enabled;
    private ConfigEntry<bool> verbose;
    private Harmony harmony;
    private string requestedAddress;
    private bool verified;
    private string characterId;
    private string seenWeaponKey;
    /// <summary>
    /// A newly seen weapon that has not yet stayed unchanged for SettleSeconds; null when no change
    /// is pending.
    /// </summary>
    private string pendingWeaponKey;
    private float pendingSince;
    private float nextPoll;
    private string savePath;
    /// <summary>
    /// Non-null while a restore is running; Update, SaveCurrent and BeginRestore all check it to
    /// avoid overlapping work.
    /// </summary>
    private Loadout restoring;
    private int restoreIndex;
    private int restoredCount;
    private int skippedCount;
    private int movedCount;
    /// <summary>
    /// Destination slot of the move request in flight, or -1 when no move is waiting for
    /// confirmation.
    /// </summary>
    private int awaitingTarget = -1;
    private float awaitingSince;
    private string awaitingSignature;
    private string restoringWeaponKey;

    /// <summary>
    /// True only after ConnectionSucceeded verified the host and while the Enabled setting is on;
    /// ResetConnection clears it on every connect and disconnect.
    /// </summary>
    internal bool Active
    {
      get { return verified && enabled != null && enabled.Value; }
    }

    private void Awake()
    {
      Instance = this;
      enabled = Config.Bind("General", "Enabled", true,
        "Enable local loadouts only on mod.tordatro.example:3000.");
      verbose = Config.Bind("Logging", "Verbose", false,
        "Log loadout startup, save, restore, and connection details. Warnings and errors remain enabled.");
      savePath = Path.Combine(Paths.ConfigPath, "MiveTia.xml");
      ReadSaved();
      // If patching throws, the partial patches are removed so the game is left unpatched and
      // verified stays false.
      harmony = new Harmony("tordatro.loadouts");
      try
      {
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        LogVerbose("TordaTro Loadouts loaded. Inactive until a verified TordaTro connection.");
      }
      catch (Exception exception)
      {
        verified = false;
        Logger.LogError("Loadout menu patch failed. Disabled: " + exception);
        harmony.UnpatchAll(harmony.Id);
      }
    }

    private void LogVerbose(string message)
    {
      if (verbose != null && verbose.Value) Logger.LogInfo(message);
    }

    private void Update()
    {
      // Throttles polling to five reads a second of unscaled time, so pausing or slowing the game
      // does not change the rate.
      if (!Active || Time.unscaledTime < nextPoll) return;
      nextPoll = Time.unscaledTime + 0.2f;
      string player;
      string weapon;
      IList inventory;
      if (!ReadContext(out player, out weapon, out inventory)) return;
      // A new character id cancels any restore and adopts the current weapon as already seen, so
      // logging in never starts an automatic restore.
      if (!string.Equals(player, characterId, StringComparison.Ordinal))
      {
        CancelRestore("Character changed");
        characterId = player;
        seenWeaponKey = weapon;
        pendingWeaponKey = null;
        return;
      }
      if (restoring != null)
      {
        // A restore is tied to the weapon it started for; if that weapon changes, the restore
        // stops instead of equipping the wrong set.
        if (weapon != restoringWeaponKey)
          CancelRestore("Class weapon changed mid-restore");
        else
          ProcessRestore(inventory);
        return;
      }
      if (seenWeaponKey == null)
      {
        seenWeaponKey = weapon;
        return;
      }
      if (weapon == seenWeaponKey)
      {
        pendingWeaponKey = null;
        return;
      }
      // Debounce: a change is first recorded as pending. Example: the weapon changes at t=10.0 and
      // each poll until t=10.6 returns early; at t=10.8 the elapsed 0.8 reaches SettleSeconds and
      // the restore begins. A different weapon on any poll restarts the timer.
      if (pendingWeaponKey != weapon)
      {
        pendingWeaponKey = weapon;
        pendingSince = Time.unscaledTime;
        return;
      }
      if (Time.unscaledTime - pendingSince < SettleSeconds) return;
      seenWeaponKey = weapon;
      pendingWeaponKey = null;
      Loadout profile;
      if (saved.TryGetValue(SaveKey(player, weapon), out profile))
        BeginRestore(profile, weapon, inventory);
    }

    /// <summary>
    /// Returns the menu text unchanged when the plugin is inactive, when Inject returns null or
    /// when Inject throws.
    /// </summary>
    internal static string InjectMenu(string text)
    {
      if (Instance == null || !Instance.Active) return text;
      try { return PlayerMenu.Inject(text) ?? text; }
      catch (Exception exception)
      {
        Instance.Logger.LogWarning(
          "Could not insert equipment loadout controls: " + exception.Message);
      }
      return text;
    }

    internal static void ConnectionStarting(object[] args)
    {
      if (Instance == null) return;
      // Resets first, so a new connection never inherits verification or a restore from the
      // previous one.
      Instance.ResetConnection();
      Instance.requestedAddress = args != null && args.Length > 0 ? args[0] as string : null;
    }

    internal static void ConnectionSucceeded()
    {
      if (Instance == null) return;
      // Both the address the client asked for and the client's communityHost field must match; if
      // either is missing, the plugin stays off.
      Instance.verified = IsHost(Instance.requestedAddress) &&
        IsHost(ReadCommunityHost());
      Instance.nextPoll = 0f;
      Instance.LogVerbose(Instance.verified
        ? "Verified mod.tordatro.example; local loadouts enabled."
        : "Different/unverified server; local loadouts disabled.");
    }

    internal static void ConnectionEnded()
    {
      if (Instance != null) Instance.ResetConnection();
    }

    private void ResetConnection()
    {
      CancelRestore("Disconnected");
      verified = false;
      requestedAddress = null;
      characterId = null;
      seenWeaponKey = null;
      pendingWeaponKey = null;
    }

    private static string ReadCommunityHost()
    {
      FieldInfo field = typeof(InterfaceAPI).GetField("communityHost", AllStatic);
      return field == null ? null : field.GetValue(null) as string;
    }

    private static bool IsHost(string address)
    {
      if (string.IsNullOrEmpty(address)) return false;
      string value = address.Trim();
      if (value.IndexOf("://", StringComparison.Ordinal) < 0) value = "http://" + value;
      Uri uri;
      if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.UserInfo.Length != 0 ||
          !string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)) return false;
      // The port is checked on the raw authority because uri.Port reports the scheme default (80
      // for http) when no port is written.
      string remainder = value.Substring(value.IndexOf("://", StringComparison.Ordinal) + 3);
      int end = remainder.IndexOfAny(new[] { '/', '?', '#' });
      if (end >= 0) remainder = remainder.Substring(0, end);
      int effective = remainder.LastIndexOf(':') > remainder.LastIndexOf(']') ?
        uri.Port : Port;
      return effective == Port;
    }

    internal void SaveCurrent()
    {
      if (!Active) return;
      string player;
      string weapon;
      IList inventory;
      if (!ReadContext(out player, out weapon, out inventory))
      {
        Logger.LogWarning("Save Loadout: character or class weapon not ready.");
        return;
      }
      // Saving mid-restore would record a half-restored set, so it is refused.
      if (restoring != null)
      {
        Logger.LogWarning("Save Loadout: wait for restoration to finish.");
        return;
      }
      Loadout profile = new Loadout();
      profile.Character = player;
      profile.Weapon = weapon;
      profile.ClassName = ReadClassName();
      for (int slot = 0; slot < SupportedEquipmentSlots && slot < inventory.Count; slot++)
      {
        // Empty slots give an empty signature and are left out, so restoring never empties a slot
        // the saved set had empty.
        if (slot == 4 || slot == 9) continue;
        string signature = ItemSignature(inventory[slot]);
        if (signature.Length == 0) continue;
        profile.Items.Add(new SavedItem(slot, signature));
      }
      // The in-memory entry is replaced before writing, so if the write fails the new loadout is
      // still used until the plugin reloads from the file.
      saved[SaveKey(player, weapon)] = profile;
      try
      {
        WriteSaved();
        LogVerbose("Saved " + profile.Items.Count + " equipped items for " +
          profile.ClassName + " (character " + player + ").");
      }
      catch (Exception exception)
      {
        Logger.LogWarning("Loadout could not be written; previous saved file was preserved: " +
          exception.Message);
      }
    }

    internal void RestoreCurrent()
    {
      if (!Active) return;
      string player;
      string weapon;
      IList inventory;
      if (!ReadContext(out player, out weapon, out inventory))
      {
        Logger.LogWarning("Restore Loadout: character or class weapon not ready.");
        return;
      }
      Loadout profile;
      if (!saved.TryGetValue(SaveKey(player, weapon), out profile))
      {
        LogVerbose("No local loadout saved for this class weapon on this PC.");
        return;
      }
      // Marks the current weapon as seen so Update does not start a second, automatic restore for
      // the same weapon.
      seenWeaponKey = weapon;
      pendingWeaponKey = null;
      BeginRestore(profile, weapon, inventory);
    }

    private void BeginRestore(Loadout profile, string weapon, IList inventory)
    {
      // A second request during a running restore is ignored, not queued.
      if (restoring != null) return;
      restoring = profile;
      restoringWeaponKey = weapon;
      restoreIndex = restoredCount = skippedCount = movedCount = 0;
      awaitingTarget = -1;
      awaitingSignature = null;
      LogVerbose("Restoring saved " + profile.ClassName + " loadout (" +
        profile.Items.Count + " items).");
      ProcessRestore(inventory);
    }

    private void ProcessRestore(IList inventory)
    {
      if (restoring == null) return;
      // Confirmation means the target slot now shows the requested signature. Until then the
      // method returns; after MoveTimeoutSeconds (2.5) without it, the restore stops so the move
      // is never sent again blindly.
      if (awaitingTarget >= 0)
      {
        if (awaitingTarget < inventory.Count &&
            ItemSignature(inventory[awaitingTarget]) == awaitingSignature)
        {
          restoredCount++;
          restoreIndex++;
          awaitingTarget = -1;
          awaitingSignature = null;
        }
        else if (Time.unscaledTime - awaitingSince > MoveTimeoutSeconds)
        {
          Logger.LogWarning("Loadout move not confirmed by server at slot " +
            awaitingTarget + "; stopping to avoid repeated or unsafe requests.");
          CancelRestore("Server did not confirm inventory move");
          return;
        }
        else return;
      }
      if (movedCount >= MaxMoves)
      {
        CancelRestore("Move safety limit reached");
        return;
      }
      while (restoreIndex < restoring.Items.Count)
      {
        SavedItem item = restoring.Items[restoreIndex];
        // Entries outside the supported range, on a weapon slot or past the end of the inventory
        // are counted as skipped, not failed.
        if (item.Slot < 0 || item.Slot >= SupportedEquipmentSlots ||
            item.Slot == 4 || item.Slot == 9 || item.Slot >= inventory.Count)
        {
          skippedCount++;
          restoreIndex++;
          continue;
        }
        if (ItemSignature(inventory[item.Slot]) == item.Signature)
        {
          restoredCount++;
          restoreIndex++;
          continue;
        }
        // No unique, compatible source means the item is skipped; the restore then goes on with
        // the next saved entry.
        int source = FindSource(inventory, item.Signature, item.Slot);
        if (source < 0)
        {
          skippedCount++;
          restoreIndex++;
          continue;
        }
        try
        {
          object client = InterfaceAPI.PCI();
          NetEntity entity = GetMember(client, "myEntity") as NetEntity;
          if (entity == null) throw new InvalidOperationException("Local player network entity missing");
          // checked throws OverflowException for indices above ushort range, and the catch below
          // ends the restore.
          ushort from = checked((ushort)source);
          ushort to = checked((ushort)item.Slot);
          // The payload is source slot, a byte, destination slot, a byte and a zero ushort,
          // written in that order.
          entity.CallServerComponent(
            "PlayerCharacterComponent",
            (byte)LNF.Network.ManageServ.MOVEITEM,
            writer =>
            {
              writer.Write(from);
              writer.Write((byte)1);
              writer.Write(to);
              writer.Write((byte)1);
              writer.Write((ushort)0);
            });
          // Only one move is in flight at a time; the method returns after sending it and the next
          // poll checks the result.
          awaitingTarget = item.Slot;
          awaitingSignature = item.Signature;
          awaitingSince = Time.unscaledTime;
          movedCount++;
        }
        catch (Exception exception)
        {
          Logger.LogWarning("Cannot send loadout inventory move: " + exception.Message);
          CancelRestore("Inventory API unavailable");
        }
        return;
      }
      // Reached when every saved entry was matched, equipped or skipped; the counts are reported
      // before the state is cleared.
      LogVerbose("Loadout restored: " + restoredCount + " of " + restoring.Items.Count +
        ", skipped " + skippedCount + " unavailable or incompatible items.");
      restoring = null;
      restoringWeaponKey = null;
      awaitingTarget = -1;
    }

    /// <summary>
    /// A source outside equipment (index EquippedSlots and above) is preferred, and it must be
    /// unique: two identical matches return -1 so nothing ambiguous is moved. Otherwise a unique
    /// match in another equipment slot is used; if the destination is occupied, both items must
    /// report the same non-empty slot type for the swap. Indices 20 to 29 are never searched.
    /// </summary>
    private int FindSource(IList inventory, string desired, int destination)
    {
      int outsideEquipment = -1;
      for (int i = EquippedSlots; i < inventory.Count; i++)
      {
        if (ItemSignature(inventory[i]) != desired) continue;
        if (outsideEquipment >= 0) return -1;
        outsideEquipment = i;
      }
      if (outsideEquipment >= 0) return outsideEquipment;
      int result = -1;
      for (int i = 0; i < SupportedEquipmentSlots && i < inventory.Count; i++)
      {
        if (i == destination || i == 4 || i == 9) continue;
        if (ItemSignature(inventory[i]) != desired) continue;
        if (result >= 0) return -1;
        string destinationType = ItemSlotType(inventory[destination]);
        string sourceType = ItemSlotType(inventory[i]);
        if (ItemSignature(inventory[destination]).Length != 0 &&
            (destinationType.Length == 0 || destinationType != sourceType)) continue;
        result = i;
      }
      return result;
    }

    /// <summary>
    /// Safe to call with no restore running; only the warning depends on one being active.
    /// </summary>
    private void CancelRestore(string reason)
    {
      if (restoring != null)
        Logger.LogWarning("Loadout restore ended: " + reason + ". " + restoredCount +
          " equipped, " + skippedCount + " skipped.");
      restoring = null;
      restoringWeaponKey = null;
      awaitingTarget = -1;
    }

    /// <summary>
    /// Since the weapon key is a full signature, a class weapon with different stats gets its own
    /// loadout.
    /// </summary>
    private static string SaveKey(string player, string weapon)
    {
      return player + "|" + weapon;
    }

    /// <summary>
    /// Returns false, never throws, whenever the client, player id, inventory (fewer than
    /// EquippedSlots entries) or an equipped class weapon is missing; the out values are then not
    /// to be used.
    /// </summary>
    private static bool ReadContext(out string player, out string weapon,
      out IList inventory)
    {
      player = null; weapon = null; inventory = null;
      try
      {
        object client = InterfaceAPI.PCI();
        if (client == null) return false;
        object avatar = GetMember(client, "myPlayerAvatar");
        object id = GetMember(avatar, "playerDbId");
        player = id == null ? null :
          Convert.ToString(id, CultureInfo.InvariantCulture);
        if (string.IsNullOrEmpty(player)) return false;
        MethodInfo method = typeof(InterfaceAPI).GetMethod("GetInventory", AllStatic);
        if (method == null) return false;
        inventory = method.Invoke(null, null) as IList;
        if (inventory == null || inventory.Count < EquippedSlots) return false;
        string className = ReadClassName();
        int[] weaponSlots = { 4, 9 };
        // Prefer the weapon whose reqclass matches the current class.
        for (int i = 0; i < weaponSlots.Length; i++)
        {
          object item = inventory[weaponSlots[i]];
          if (!string.Equals(ItemType(item), "classweapon", StringComparison.OrdinalIgnoreCase)) continue;
          string requirement = Convert.ToString(
            GetMember(GetMember(item, "baseItem"), "reqclass"),
            CultureInfo.InvariantCulture);
          if (string.Equals(requirement, className, StringComparison.OrdinalIgnoreCase))
          {
            weapon = ItemSignature(item); break;
          }
        }
        // Fall back to either equipped class weapon.
        if (string.IsNullOrEmpty(weapon))
          for (int i = 0; i < weaponSlots.Length; i++)
          {
            object item = inventory[weaponSlots[i]];
            if (!string.Equals(ItemType(item), "classweapon", StringComparison.OrdinalIgnoreCase)) continue;
            weapon = ItemSignature(item); break;
          }
        return !string.IsNullOrEmpty(weapon);
      }
      catch { return false; }
    }

    /// <summary>
    /// Falls back to "Unknown" when the method is missing, returns null or throws, so saving still
    /// works without a class name.
    /// </summary>
    private static string ReadClassName()
    {
      try
      {
        MethodInfo method = typeof(InterfaceAPI).GetMethod("currentClassName", AllStatic);
        object value = method == null ? null : method.Invoke(null, null);
        return value == null ? "Unknown" : value.ToString();
      }
      catch { return "Unknown"; }
    }

    private static string ItemType(object item)
    {
      object value = GetMember(GetMember(item, "baseItem"), "type");
      return value == null ? "" : value.ToString();
    }

    private static string ItemSlotType(object item)
    {
      object value = GetMember(GetMember(item, "baseItem"), "slot");
      return value == null ? "" : value.ToString();
    }

    /// <summary>
    /// Example: base id 12, rarity 3 and affixes {1,2} give "id=12|rarity=3|affixes=[1,2]". Fields
    /// that are missing or have no stable text are left out, and an item without a base id gives
    /// "".
    /// </summary>
    private static string ItemSignature(object item)
    {
      if (item == null) return "";
      object baseItem = GetMember(item, "baseItem");
      object id = GetMember(baseItem, "id");
      if (id == null) return "";
      StringBuilder text = new StringBuilder();
      text.Append("id=").Append(
        Convert.ToString(id, CultureInfo.InvariantCulture));
      for (int i = 0; i < IdentityFields.Length; i++)
      {
        object value = GetMember(item, IdentityFields[i]);
        string stable = StableValue(value);
        if (stable.Length > 0) text.Append('|').Append(IdentityFields[i])
          .Append('=').Append(stable);
      }
      return text.ToString();
    }

    /// <summary>
    /// Strings and value types use invariant formatting so signatures match across locales. Lists
    /// with fewer than 64 entries are rendered recursively as [a,b]; longer lists and other objects
    /// give "" and drop out of the signature.
    /// </summary>
    private static string StableValue(object member)
    {
      if (member == null) return "";
      if (member is string || member is ValueType)
        return Convert.ToString(member, CultureInfo.InvariantCulture);
      IList list = member as IList;
      if (list != null && list.Count < 64)
      {
        StringBuilder text = new StringBuilder("[");
        for (int i = 0; i < list.Count; i++)
        {
          if (i != 0) text.Append(',');
          text.Append(StableValue(list[i]));
        }
        return text.Append(']').ToString();
      }
      return "";
    }

    /// <summary>
    /// Fields take priority over properties of the same name, and indexed properties are ignored; a
    /// null target or a missing member gives null.
    /// </summary>
    private static object GetMember(object target, string name)
    {
      if (target == null) return null;
      Type type = target.GetType();
      FieldInfo field = type.GetField(name, AllInstance);
      if (field != null) return field.GetValue(target);
      PropertyInfo property = type.GetProperty(name, AllInstance);
      if (property != null && property.GetIndexParameters().Length == 0)
        return property.GetValue(target, null);
      return null;
    }

    private void ReadSaved()
    {
      saved.Clear();
      if (!File.Exists(savePath)) return;
      try
      {
        XmlDocument document = new XmlDocument();
        // With no resolver, external entities and DTDs in the file are not fetched.
        document.XmlResolver = null;
        document.Load(savePath);
        foreach (XmlNode node in document.SelectNodes("/miveTia/loadout"))
        {
          Loadout profile = new Loadout();
          profile.Character = Attribute(node, "character");
          profile.Weapon = Attribute(node, "weapon");
          profile.ClassName = Attribute(node, "class");
          // Loadouts without a character or weapon are dropped, and item entries with unparsable
          // or unsupported slots are skipped, using the same rules SaveCurrent applies.
          if (profile.Character.Length == 0 || profile.Weapon.Length == 0) continue;
          foreach (XmlNode itemNode in node.SelectNodes("item"))
          {
            int slot;
            if (!int.TryParse(Attribute(itemNode, "slot"), out slot) ||
                slot < 0 || slot >= SupportedEquipmentSlots || slot == 4 || slot == 9)
              continue;
            string signature = Attribute(itemNode, "signature");
            if (signature.Length == 0) continue;
            profile.Items.Add(new SavedItem(slot, signature));
          }
          // A duplicate character and weapon pair in the file keeps the last entry.
          saved[SaveKey(profile.Character, profile.Weapon)] = profile;
        }
        LogVerbose("Loaded " + saved.Count + " local equipment loadouts.");
      }
      catch (Exception exception)
      {
        // Entries parsed before the exception stay in memory.
        Logger.LogWarning("Could not read loadouts; existing file untouched: " + exception.Message);
      }
    }

    private static string Attribute(XmlNode node, string name)
    {
      XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
      return attribute == null ? "" : attribute.Value;
    }

    private void WriteSaved()
    {
      XmlDocument document = new XmlDocument();
      XmlElement root = document.CreateElement("miveTia");
      root.SetAttribute("version", "1");
      document.AppendChild(root);
      foreach (Loadout profile in saved.Values)
      {
        XmlElement node = document.CreateElement("loadout");
        node.SetAttribute("character", profile.Character);
        node.SetAttribute("weapon", profile.Weapon);
        node.SetAttribute("class", profile.ClassName ?? "");
        for (int i = 0; i < profile.Items.Count; i++)
        {
          SavedItem item = profile.Items[i];
          XmlElement itemNode = document.CreateElement("item");
          itemNode.SetAttribute("slot", item.Slot.ToString(CultureInfo.InvariantCulture));
          itemNode.SetAttribute("signature", item.Signature);
          node.AppendChild(itemNode);
        }
        root.AppendChild(node);
      }
      // Saving to a temporary file first means a failed Save leaves the existing file unchanged;
      // the old contents are copied to .bak before being replaced.
      string temporary = savePath + ".tmp";
      document.Save(temporary);
      if (File.Exists(savePath))
      {
        File.Copy(savePath, savePath + ".bak", true);
        File.Delete(savePath);
      }
      File.Move(temporary, savePath);
    }

    /// <summary>
    /// One saved set: the character id, the weapon signature that keys it, a class name used only
    /// in log text, and the item entries restored in list order.
    /// </summary>
    private sealed class Loadout
    {
      internal string Character;
      internal string Weapon;
      internal string ClassName;
      internal readonly List<SavedItem> Items = new List<SavedItem>();
    }

    /// <summary>
    /// Immutable pair of an equipment slot index and the ItemSignature expected in that slot.
    /// </summary>
    private sealed class SavedItem
    {
      internal readonly int Slot;
      internal readonly string Signature;
      internal SavedItem(int slot, string signature)
      {
        Slot = slot;
        Signature = signature;
      }
    }
  }
}
