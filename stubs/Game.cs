// Stand-in for the game itself, which can't be had here: its classes in the global namespace, as the
// plug-in uses them, with only the members the plug-in calls and what the host's part needs to build a
// world and read it back. The methods the plug-in patches have plain original bodies, so that what a
// patch changes shows. Singletons are plain static instances that the host's part may replace.
using System;
using System.Collections.Generic;
using System.Linq;
using SideLoader;
using UnityEngine;

/// <summary>The game's unique IDs; the plug-in only names the type.</summary>
public struct UID
{
}

public class Tag
{
}

public class Weapon
{
}

public class DamageList
{
}

public static class Global
{
    public static LobbySystem Lobby = new LobbySystem();
    public static int SightHideMask;
}

public class LobbySystem
{
    public List<PlayerSystem> PlayersInLobby = new List<PlayerSystem>();
}

public class PlayerSystem
{
    public Character ControlledCharacter;
}

public class Character : MonoBehaviour
{
    public enum SpellCastType { DropCorpse, Inspiration, Gather, PickUp, Ring }

    public enum SpellCastModifier { NONE, Immobilized }

    public string UID = Guid.NewGuid().ToString("N");
    public bool IsLocalPlayer, IsWorldHost, IsAI, Blocking, HardcoreMode, InCombat, Sheathed;
    public int Faction;
    public float m_stability = 100f;
    public CharacterStats Stats;
    public CharacterInventory Inventory;
    public StatusEffectManager StatusEffectMngr = new StatusEffectManager();
    public CharacterUI CharacterUI = new CharacterUI();
    public TargetingSystem TargetingSystem = new TargetingSystem();
    public LockingPoint LockingPoint = new LockingPoint();
    public SpellCastType? LastSpellCast;

    public Vector3 CenterPosition => transform.position;
    public bool Alive => Stats.CurrentHealth > 0f;
    public bool IsDead => !Alive;

    private void Awake()
    {
        Stats = new CharacterStats(this);
        Inventory = new CharacterInventory(this);
        gameObject.AddComponent<Collider>();
        GameObject revive = new GameObject("ReviveInteraction");
        revive.transform.parent = transform;
        revive.AddComponent<InteractionRevive>();
        CharacterManager.Instance.Characters[UID] = this;
    }

    public bool IsAlly(Character _other) => _other.Faction == Faction;

    public void UpdateStability() => m_stability = Mathf.Clamp(m_stability + Stats.m_stabilityRegen.BaseValue, 0f, 100f);

    public void StabilityHit(float _knockValue, float _angle, bool _block, Character _dealerChar) => m_stability = Mathf.Clamp(m_stability - _knockValue, 0f, 100f);

    public void OnReceiveHit(Weapon _weapon, float _damage, DamageList _damageList, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        Stats.AffectHealth(-_damage);
    }

    public void UpdateReviveInteraction()
    {
    }

    public void SpellCastAnim(SpellCastType _type, SpellCastModifier _modifier, int _sheatheRequired) => LastSpellCast = _type;

    public void SendSheathe(bool _force) => Sheathed = true;
}

public class Stat
{
    public float BaseValue;
}

public class CharacterStats
{
    private Character m_character;
    public Stat m_stabilityRegen = new Stat { BaseValue = 10f };
    public float MaxHealth = 100f, CurrentHealth = 100f, CurrentMana = 100f;

    public CharacterStats(Character _character)
    {
        m_character = _character;
    }

    public void AffectHealth(float _quantity) => CurrentHealth = Mathf.Clamp(CurrentHealth + _quantity, 0f, MaxHealth);

    public void UseMana(Tag[] _tags, float _amount) => CurrentMana -= _amount;
}

/// <summary>Status levels by identifier.</summary>
public class StatusEffectManager
{
    private readonly Dictionary<string, int> m_levels = new Dictionary<string, int>();

    public int GetStatusLevel(string _identifier) => m_levels.TryGetValue(_identifier, out int level) ? level : 0;

    public bool HasStatusEffect(string _identifier) => GetStatusLevel(_identifier) > 0;

    public void AddStatusEffect(string _identifier) => m_levels[_identifier] = GetStatusLevel(_identifier) + 1;

    public void ReduceStatusLevel(string _identifier, int _amount) => m_levels[_identifier] = Math.Max(0, GetStatusLevel(_identifier) - _amount);

    public void RemoveStatusWithIdentifierName(string _identifier) => m_levels.Remove(_identifier);
}

public class CharacterUI
{
    public List<string> Notifications = new List<string>();
    public StashPanel StashPanel = new StashPanel();
    public ItemContainer OpenedContainer;

    public void ShowInfoNotification(string _text) => Notifications.Add(_text);
}

public class StashPanel
{
    public ItemContainer Stash;

    public void SetStash(ItemContainer _stash) => Stash = _stash;
}

public class LockingPoint
{
}

public class TargetingSystem
{
    /// <summary>The current target's lock point; null when there is no target.</summary>
    public LockingPoint LockingPoint;

    public void SwitchTarget(LockingPoint _lockingPoint) => LockingPoint = _lockingPoint;
}

public class CharacterManager
{
    public static CharacterManager Instance = new CharacterManager();

    public Dictionary<string, Character> Characters = new Dictionary<string, Character>();

    public Character GetFirstLocalCharacter() => Characters.Values.FirstOrDefault(character => character.IsLocalPlayer);

    public void FindCharactersInRange(Vector3 _position, float _range, ref List<Character> _characters)
    {
        _characters.AddRange(Characters.Values.Where(character => Vector3.Distance(character.CenterPosition, _position) <= _range));
    }

    public void RequestAreaSwitch(Character _character, Area _areaToSwitchTo, int _longTravelTime, int _spawnPoint, float _offset, string _overrideLocKey)
    {
        AreaManager.Instance.CurrentArea = _areaToSwitchTo;
    }
}

public class Area
{
    public int ID;
    public string SceneName;
}

public class AreaManager
{
    /// <summary>The towns and cities, by area ID.</summary>
    public enum AreaEnum { CierzoVillage = 100, Monsoon = 200, Levant = 300, Harmattan = 400, Berg = 500, NewSirocco = 601 }

    public static AreaManager Instance = new AreaManager();

    public Area CurrentArea;

    public bool GetIsCurrentAreaTownOrCity() => CurrentArea != null && Enum.IsDefined(typeof(AreaEnum), CurrentArea.ID);
}

public static class SceneManagerHelper
{
    public static string ActiveSceneName => AreaManager.Instance.CurrentArea?.SceneName;
}

public class EnvironmentConditions
{
    public static EnvironmentConditions Instance = new EnvironmentConditions();

    /// <summary>In hours.</summary>
    public float TimeOfDay = 12f;
}

public class NetworkLevelLoader
{
    public static NetworkLevelLoader Instance = new NetworkLevelLoader();

    /// <summary>"Loading" ends a load; SideLoader then tells that gameplay has resumed.</summary>
    public void UnPauseGameplay(string _identifier)
    {
        if (_identifier == "Loading")
            SL.GameplayResumedAfterLoading();
    }
}

public class QuestEventSignature
{
    public string EventUID;
}

public static class QuestEventDictionary
{
    public static QuestEventSignature GetQuestEvent(string _eventUID) => new QuestEventSignature { EventUID = _eventUID };
}

public class QuestEventManager
{
    public static QuestEventManager Instance = new QuestEventManager();

    private readonly Dictionary<string, int> m_stacks = new Dictionary<string, int>();

    public int GetEventCurrentStack(string _eventUID) => m_stacks.TryGetValue(_eventUID, out int stack) ? stack : 0;

    public void AddEvent(QuestEventSignature _eventSignature, int _stackAmount) => m_stacks[_eventSignature.EventUID] = GetEventCurrentStack(_eventSignature.EventUID) + _stackAmount;
}

public class Item : MonoBehaviour
{
    public int ItemID, Quantity = 1;
    public string UID = Guid.NewGuid().ToString("N");
    public bool IsSleepKit, RepairedInRest;
    public float CurrentDurability = 100f, MaxDurability = 100f;
    public Character m_ownerCharacter;

    public Character OwnerCharacter => m_ownerCharacter;

    /// <summary>Puts the item in the container of that transform, owned by whoever owns the container.</summary>
    public void ChangeParent(Transform _newParent)
    {
        transform.parent = _newParent;
        m_ownerCharacter = _newParent.GetComponent<ItemContainer>().m_ownerCharacter;
    }

    public void Use(Character _character) => OnUse(_character);

    public void OnUse(Character _targetChar)
    {
    }

    public void RemoveQuantity(int _quantity) => Quantity -= _quantity;
}

public class ItemContainer : Item
{
    public enum SpecialContainerTypes { None, Stash, CityStash }

    public SpecialContainerTypes SpecialType;

    public List<Item> Items => transform.Cast<Transform>().Select(child => child.GetComponent<Item>()).Where(item => item != null).ToList();

    public virtual void ShowContent(Character _character) => _character.CharacterUI.OpenedContainer = this;
}

public class TreasureChest : ItemContainer
{
    public bool DropsInitialized;

    public void InitDrops() => DropsInitialized = true;

    public override void ShowContent(Character _character)
    {
        InitDrops();
        base.ShowContent(_character);
    }
}

public class ItemManager
{
    public static ItemManager Instance = new ItemManager();

    /// <summary>Every item in the world, by UID.</summary>
    public Dictionary<string, Item> WorldItems = new Dictionary<string, Item>();

    public Item GetItem(string _itemUID) => WorldItems.TryGetValue(_itemUID, out Item item) ? item : null;

    public Item GenerateItemNetwork(int _itemID)
    {
        Item item = new GameObject(_itemID.ToString()).AddComponent<Item>();
        item.ItemID = _itemID;
        WorldItems[item.UID] = item;
        return item;
    }

    public void DestroyItem(string _itemUID)
    {
        if (WorldItems.Remove(_itemUID, out Item item))
            item.transform.parent = null;
    }

    public void DestroyItem(Item _item) => DestroyItem(_item.UID);
}

public class ResourcesPrefabManager
{
    public static ResourcesPrefabManager Instance = new ResourcesPrefabManager();

    public Item GetItemPrefab(int _itemID)
    {
        Item prefab = new GameObject(_itemID.ToString()).AddComponent<Item>();
        prefab.ItemID = _itemID;
        return prefab;
    }
}

/// <summary>A character's items: those in its pouch and its bag, its money, skills and equipment.</summary>
public class CharacterInventory
{
    public ItemContainer Pouch, Bag;
    public int Money;
    public CharacterKnowledge SkillKnowledge;
    public CharacterEquipment Equipment;

    public CharacterInventory(Character _character)
    {
        Pouch = NewContainer("Pouch", _character);
        Bag = NewContainer("Bag", _character);
        SkillKnowledge = new CharacterKnowledge(_character);
        Equipment = new CharacterEquipment { m_character = _character };
    }

    private static ItemContainer NewContainer(string _name, Character _character)
    {
        ItemContainer container = new GameObject(_name).AddComponent<ItemContainer>();
        container.transform.parent = _character.transform;
        container.m_ownerCharacter = _character;
        return container;
    }

    public List<Item> GetOwnedItems(int _itemID) => Pouch.Items.Concat(Bag.Items).Where(item => item.ItemID == _itemID).ToList();

    public int ItemCount(int _itemID) => GetOwnedItems(_itemID).Count;

    public bool OwnsItem(int _itemID) => ItemCount(_itemID) > 0;

    public void RemoveItem(int _itemID, int _quantity)
    {
        foreach (Item item in GetOwnedItems(_itemID).Take(_quantity))
            ItemManager.Instance.DestroyItem(item);
    }

    public void GenerateItem(Item _itemPrefab, int _quantity, bool _tryToEquip)
    {
        for (int i = 0; i < _quantity; i++)
            ItemManager.Instance.GenerateItemNetwork(_itemPrefab.ItemID).ChangeParent(Bag.transform);
    }

    public void TakeItemToPouch(Item _item) => _item.ChangeParent(Pouch.transform);

    /// <summary>A hit wears every item carried.</summary>
    public void OnCharacterReceivedHit(float _damage, bool _blocked)
    {
        foreach (Item item in Pouch.Items.Concat(Bag.Items))
            item.CurrentDurability -= _damage;
    }
}

/// <summary>The skills a character has learned, as items.</summary>
public class CharacterKnowledge
{
    private Character m_character;
    private readonly List<Item> m_learnedItems = new List<Item>();

    public CharacterKnowledge(Character _character)
    {
        m_character = _character;
    }

    public void AddItem(Item _item) => m_learnedItems.Add(_item);

    public bool IsItemLearned(int _itemID) => m_learnedItems.Exists(item => item.ItemID == _itemID);

    public Item GetItemFromItemID(int _itemID) => m_learnedItems.Find(item => item.ItemID == _itemID);

    public void RemoveItem(Item _item) => m_learnedItems.Remove(_item);
}

public class EquipmentSlot
{
    public string SlotName;
    public Item EquippedItem;

    public bool HasItemEquipped => EquippedItem != null;
}

public class CharacterEquipment
{
    public Character m_character;
    public EquipmentSlot[] m_equipmentSlots = { new EquipmentSlot { SlotName = "Chest" }, new EquipmentSlot { SlotName = "Legs" } };

    public IEnumerable<Item> EquippedItems => m_equipmentSlots.Where(slot => slot.HasItemEquipped).Select(slot => slot.EquippedItem);

    /// <summary>A forced repair marks every equipped item; otherwise the marks stay as they are.</summary>
    public void RepairEquipment(bool _forceRepair)
    {
        foreach (Item item in EquippedItems)
            item.RepairedInRest |= _forceRepair;
    }

    /// <summary>Repairs to full each equipped item marked for it.</summary>
    public void RepairEquipmentAfterRest()
    {
        foreach (Item item in EquippedItems.Where(item => item.RepairedInRest))
        {
            item.CurrentDurability = item.MaxDurability;
            item.RepairedInRest = false;
        }
    }
}

public class BasicDeployable
{
    public Item Item;
    public bool Deployed;

    public void TryDeploying(Character _usingCharacter) => Deployed = true;
}

public class RestingMenu
{
    /// <summary>Holds one entry for each resting activity, named after it.</summary>
    public GameObject m_restingActivitiesHolder = new GameObject("RestingActivities");

    public RestingMenu()
    {
        m_restingActivitiesHolder.SetActive(false);
        foreach (string activity in new[] { "Sleep", "Guard", "Repair" })
            new GameObject(activity).transform.parent = m_restingActivitiesHolder.transform;
    }

    public void Show() => m_restingActivitiesHolder.SetActive(true);
}

public interface IInteraction
{
    void Activate(Character _character);
}

public class InteractionBase : MonoBehaviour
{
    /// <summary>How long, in seconds, the interaction must be held.</summary>
    public float HoldActivationTime = 1f;
}

public class InteractionRevive : InteractionBase
{
}

public class InteractionOpenContainer : InteractionBase, IInteraction
{
    public ItemContainer Container;

    public void Activate(Character _character) => Container.ShowContent(_character);
}

public class InteractionTake : InteractionBase, IInteraction
{
    public Item Item;

    public void Activate(Character _character) => _character.Inventory.TakeItemToPouch(Item);
}

public class InteractionActivator : MonoBehaviour
{
    public IInteraction BasicInteraction;
}

public class InteractionTriggerBase
{
    public InteractionActivator CurrentTriggerManager;

    public void TryActivateBasicAction(Character _character, int _toggleState) => CurrentTriggerManager?.BasicInteraction?.Activate(_character);
}

public class DefeatScenariosManager
{
    /// <summary>What the last defeat led to: "Defeat" or, in a hardcore lobby, "Permadeath".</summary>
    public string Outcome;

    public void OnAllPlayersDefeated()
    {
        if (Global.Lobby.PlayersInLobby.Exists(player => player.ControlledCharacter.HardcoreMode))
            DefeatHardcoreDeath();
        else
            StartDefeat();
    }

    private void DefeatHardcoreDeath() => Outcome = "Permadeath";

    private void StartDefeat() => Outcome = "Defeat";
}

/// <summary>Takes a share of the purse, within the coin bounds.</summary>
public class DefeatCoinLost
{
    private int m_minLostCoins = 10, m_maxLostCoins = 100, m_minPercentLost = 5, m_maxPerentLost = 20;

    public void Activate(Character _affectedCharacter)
    {
        CharacterInventory inventory = _affectedCharacter.Inventory;
        int percent = UnityEngine.Random.Range(m_minPercentLost, m_maxPerentLost + 1);
        inventory.Money -= Math.Min(inventory.Money, Math.Clamp(inventory.Money * percent / 100, m_minLostCoins, m_maxLostCoins));
    }
}

public class DefeatDamageEquipment
{
    private int m_minDamage = 5, m_maxDamage = 50;

    public void Activate(Character _affectedCharacter)
    {
        int damage = UnityEngine.Random.Range(m_minDamage, m_maxDamage + 1);
        foreach (Item item in _affectedCharacter.Inventory.Equipment.EquippedItems)
            item.CurrentDurability -= damage;
    }
}

public class BasicItemDrop
{
    public int ItemID;
}

public class ItemDropper
{
    public void GenerateItem(ItemContainer _container, BasicItemDrop _itemDrop, int _spawnAmount)
    {
        for (int i = 0; i < _spawnAmount; i++)
            ItemManager.Instance.GenerateItemNetwork(_itemDrop.ItemID).ChangeParent(_container.transform);
    }
}

public class CharacterAI : MonoBehaviour
{
}

public class AICEnemyDetection : MonoBehaviour
{
    public float GoodViewAngle, ViewAngle, LowViewRange, ViewRange, ViewVisDetect, HearingDetect, HearingDetectRange, SuspiciousMult, SuspiciousDelay;
    public bool HearingCanDetect;
}

/// <summary>An AI's stock detection values.</summary>
public class AIPreset
{
    public void ApplyToCharAI(CharacterAI _charAI)
    {
        foreach (AICEnemyDetection detection in _charAI.GetComponentsInChildren<AICEnemyDetection>(true))
        {
            detection.GoodViewAngle = 20f;
            detection.ViewAngle = 90f;
            detection.LowViewRange = 10f;
            detection.ViewRange = 25f;
            detection.ViewVisDetect = 25f;
            detection.HearingDetect = 10f;
            detection.HearingDetectRange = 20f;
            detection.HearingCanDetect = false;
            detection.SuspiciousMult = 5f;
            detection.SuspiciousDelay = 3f;
        }
    }
}
