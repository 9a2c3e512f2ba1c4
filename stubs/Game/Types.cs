// Stand-in for the Valheim game's classes that ValheimCore names: the type list and hierarchy.
// Members live in the partial declarations beside this file, each written from the plug-in's calls.
using UnityEngine;

public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class PlayerController : MonoBehaviour { }
public partial class GameCamera : MonoBehaviour { }
public partial class VisEquipment : MonoBehaviour { }
public partial class Terminal : MonoBehaviour { }
public partial class Console : Terminal { }
public partial class Chat : Terminal { }
public partial class Menu : MonoBehaviour { }
public partial class Hud : MonoBehaviour { }
public partial class MessageHud : MonoBehaviour { }
public partial class Minimap : MonoBehaviour { }
public partial class EnvMan : MonoBehaviour { }
public partial class RandEventSystem : MonoBehaviour { }
public partial class Game : MonoBehaviour { }
public partial class FejdStartup : MonoBehaviour { }
public partial class Localization { }
public static partial class ZInput { }
public partial class StatusEffect : ScriptableObject { }
public partial class SE_Stats : StatusEffect { }
public partial class SE_Rested : SE_Stats { }
public partial class SEMan { }
public partial class Tameable : MonoBehaviour { }
public partial class Procreation : MonoBehaviour { }
public partial class Growup : MonoBehaviour { }
public partial class EggGrow : MonoBehaviour { }
public partial class UIGamePad : MonoBehaviour { }
public partial class UITooltip : MonoBehaviour { }

public partial class ItemDrop : MonoBehaviour { }
public partial class Inventory { }
public partial class InventoryGui : MonoBehaviour { }
public partial class InventoryGrid : MonoBehaviour { }
public partial class InventoryElement { }
public partial class HotkeyBar : MonoBehaviour { }
public partial class ObjectDB : MonoBehaviour { }
public partial class Recipe : ScriptableObject { }
public partial class Container : MonoBehaviour { }
public partial class TombStone : MonoBehaviour { }
public partial class Feast : MonoBehaviour { }
public partial struct Vector2i { }

public partial class ZNet : MonoBehaviour { }
public partial class ZNetPeer { }
public partial class ZRpc { }
public partial class ZPackage { }
public partial class ZDO { }
public partial class ZNetView : MonoBehaviour { }
public partial class ZNetScene : MonoBehaviour { }
public partial class ZoneSystem : MonoBehaviour { }

public partial class Piece : MonoBehaviour { }
public partial class PieceTable : MonoBehaviour { }
public partial class BuildUi : MonoBehaviour { }
public partial interface IPieceList { }
public partial class TabHandler : MonoBehaviour { }
public partial class WearNTear : MonoBehaviour { }
public partial class CraftingStation : MonoBehaviour { }
public partial class PrivateArea : MonoBehaviour { }
public partial class EffectArea : MonoBehaviour { }
public partial class Heightmap : MonoBehaviour { }
public partial class Smelter : MonoBehaviour { }
public partial class CookingStation : MonoBehaviour { }
public partial class Fermenter : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class ShieldGenerator : MonoBehaviour { }
public partial class Switch : MonoBehaviour { }
public partial class Turret : MonoBehaviour { }

// Nested types named by the plug-in.
public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }
        public partial class SharedData { }
    }
}
public partial class Player
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public partial class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
    }
}
public partial class Piece { public partial class Requirement { } }
public partial class Terminal { public partial class ConsoleCommand { } }
public partial class Smelter { public partial class ItemConversion { } }
public partial class Fermenter { public partial class ItemConversion { } }
public partial class CookingStation { public partial class ItemConversion { } }
public partial class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }
public partial class Minimap { public enum MapMode { None, Small, Large } }
/// <summary>World keys; the plug-in names NoCraftCost and reads two by number, the keys that keep
/// equipment on death.</summary>
public enum GlobalKeys { NoCraftCost = 8, NoBuildCost = 9, DeathKeepEquipA = 19, DeathKeepEquipB = 23 }
