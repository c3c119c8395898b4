// Stand-in for Risk of Rain 2 (the game's RoR2 code): players, items and their catalogs, cauldrons and printers, and the
// chef with its cooking states. The host fills the catalogs and builds the world; what the game would show (its own
// interactions, droplets, chat, sounds, cooking states) is recorded and printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.MealPrep;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run
    {
        public static Action<Run> onRunStartGlobal;
    }

    public class Stage
    {
        public static Action<Stage> onStageStartGlobal;
    }

    public class NetworkUser
    {
        /// <summary>
        /// In the game, this and LocalUserManager's list are read-only collections; here they are
        /// plain lists that the host fills directly.
        /// </summary>
        public static readonly List<NetworkUser> readOnlyInstancesList = new List<NetworkUser>();
        public NetworkConnection connectionToClient;
        public CharacterMaster master;
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
        public NetworkUser currentNetworkUser;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => readOnlyLocalUsersList.FirstOrDefault();
    }

    public class CharacterMaster
    {
        public Inventory inventory = new Inventory();
        public PlayerCharacterMasterController playerCharacterMasterController;
        public GameObject bodyInstanceObject;

        public GameObject GetBodyObject() => bodyInstanceObject;
    }

    public class PlayerCharacterMasterController
    {
        public NetworkUser networkUser;
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;

        public Inventory inventory => master?.inventory;
    }

    public class Inventory
    {
        private readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();

        public int GetItemCountPermanent(ItemIndex index) => counts.TryGetValue(index, out var count) ? count : 0;

        public void GiveItemPermanent(ItemIndex index, int count)
        {
            counts[index] = GetItemCountPermanent(index) + count;
        }

        public void RemoveItemPermanent(ItemIndex index, int count)
        {
            GiveItemPermanent(index, -Math.Min(count, GetItemCountPermanent(index)));
        }
    }

    public class Interactor : MonoBehaviour
    {
        // The game's own interactions, in order.
        public static readonly List<GameObject> interactions = new List<GameObject>();

        // The game's own interaction: it would buy, print or brew at once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptInteraction(GameObject interactableObject)
        {
            // Nothing is bought, spent or dropped here: the player's items stay as they were.
            interactions.Add(interactableObject);
            Console.WriteLine("game: " + gameObject.name + " uses " + interactableObject.name + " (the game's own interaction)");
        }
    }

    public enum ItemIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss
    }

    public enum CostTypeIndex
    {
        WhiteItem,
        GreenItem,
        RedItem,
        BossItem
    }

    public class ItemDef
    {
        public string name, nameToken, pickupToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
        public bool hidden;
        public bool canRemove = true;
        public Sprite pickupIconSprite;
        public AssetReference pickupIconSpriteReference;
    }

    public static class ItemCatalog
    {
        private static ItemDef[] itemDefs = new ItemDef[0];

        public static int itemCount => itemDefs.Length;

        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int) index < itemDefs.Length ? itemDefs[(int) index] : null;

        public static void SetItemDefs(ItemDef[] defs)
        {
            itemDefs = defs;
            for (var i = 0; i < defs.Length; i++)
            {
                defs[i].itemIndex = (ItemIndex) i;
            }
        }
    }

    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
        public Color baseColor, darkColor;
    }

    public static class PickupCatalog
    {
        private static PickupDef[] entries = new PickupDef[0];

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) =>
            pickupIndex.value >= 0 && pickupIndex.value < entries.Length ? entries[pickupIndex.value] : null;

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) =>
            entries.FirstOrDefault(entry => entry.itemIndex == itemIndex)?.pickupIndex ?? PickupIndex.none;

        public static void SetEntries(PickupDef[] pickupDefs)
        {
            entries = pickupDefs;
            for (var i = 0; i < pickupDefs.Length; i++)
            {
                pickupDefs[i].pickupIndex = new PickupIndex(i);
            }
        }
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public CostTypeIndex costType;
        public int cost;
        public bool available = true;
    }

    public class ShopTerminalBehavior : MonoBehaviour
    {
        public PickupIndex pickupIndex;
        public Transform dropTransform;
        public Vector3 dropVelocity;

        public PickupIndex CurrentPickupIndex() => pickupIndex;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
        }
    }

    public static class PickupDropletController
    {
        public static readonly List<(UniquePickup pickup, Vector3 position, Vector3 velocity)> droplets =
            new List<(UniquePickup pickup, Vector3 position, Vector3 velocity)>();

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool temporary)
        {
            // The game spawns a networked droplet that falls and can be picked up; this stub only
            // records and prints it, and ignores temporary.
            droplets.Add((pickup, position, velocity));
            var name = Language.GetString(PickupCatalog.GetPickupDef(pickup.pickupIndex)?.nameToken);
            Console.WriteLine($"game: droplet {name} from {position}, velocity {velocity}");
        }
    }

    public static class Chat
    {
        public static readonly List<string> messages = new List<string>();

        public static void AddMessage(string message)
        {
            messages.Add(message);
            Console.WriteLine("chat: " + message);
        }
    }

    public static class Util
    {
        public static readonly List<string> sounds = new List<string>();

        public static void PlaySound(string soundString, GameObject gameObject)
        {
            // The game's PlaySound returns the id of the playing sound; this one returns nothing
            // and only records the name.
            sounds.Add(soundString);
            Console.WriteLine("sound: " + soundString + " at " + gameObject.name);
        }
    }

    public static class Language
    {
        // Token → text, filled by the host.
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public void SetNextState(EntityState newNextState)
        {
            // In the game, SetNextState only queues the state, and the machine exits the current
            // one and enters the new one on a later update; this stub enters at once with no exit,
            // so a whole cooking chain runs inside one call.
            newNextState.outer = this;
            newNextState.OnEnter();
        }
    }

    public class CraftingController : MonoBehaviour
    {
        // The player at the chef and the recipe selected.
        public Interactor activator;
        public PickupIndex[] ingredients;
        public PickupIndex result;
        public int resultCount = 1;

        // The game's Confirm: starts the selected recipe at the chef.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConfirmSelection()
        {
            GetComponent<MealPrepController>().BeginCookingServer(activator, ingredients, result, resultCount);
        }
    }

    public class MealPrepController : MonoBehaviour
    {
        public EntityStateMachine esm;

        // The game's own start of cooking: takes one recipe's items and cooks one portion.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginCookingServer(Interactor activator, PickupIndex[] itemsToTake, PickupIndex reward, int count)
        {
            var inventory = activator.GetComponent<CharacterBody>().inventory;
            foreach (var pickup in itemsToTake)
            {
                inventory.RemoveItemPermanent(PickupCatalog.GetPickupDef(pickup).itemIndex, 1);
                CreateItemTakenOrb(activator.transform.position, gameObject, pickup);
            }
            esm.SetNextState(new WaitToBeginCooking
            {
                pickupsToTake = new List<PickupIndex>(itemsToTake), pickupToDrop = reward, amountToDrop = count
            });
        }

        // Only an effect in the game.
        public void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, PickupIndex pickupIndex)
        {
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public Transform transform => outer.transform;

        public virtual void OnEnter()
        {
        }
    }
}

namespace EntityStates.MealPrep
{
    // The stand-in has no frames: each state records its duration and enters the next at once.
    public abstract class CookingState : EntityState
    {
        public List<PickupIndex> pickupsToTake;
        public PickupIndex pickupToDrop;
        public int amountToDrop;

        protected void Enter(float duration, CookingState next)
        {
            Console.WriteLine(FormattableString.Invariant($"game: chef {GetType().Name} for {duration:0.###} s"));
            if (next == null)
            {
                return;
            }
            next.pickupsToTake = pickupsToTake;
            next.pickupToDrop = pickupToDrop;
            next.amountToDrop = amountToDrop;
            outer.SetNextState(next);
        }
    }

    public class WaitToBeginCooking : CookingState
    {
        public static float duration = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            Enter(duration, new Cooking());
        }
    }

    public class Cooking : CookingState
    {
        public static float duration = 3f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            Enter(duration, new CookingToIdle());
        }
    }

    public class CookingToIdle : CookingState
    {
        public static float duration = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            Enter(duration, null);
            for (var i = 0; i < amountToDrop; i++)
            {
                PickupDropletController.CreatePickupDroplet(new UniquePickup(pickupToDrop), transform.position, Vector3.up, false);
            }
        }
    }
}
