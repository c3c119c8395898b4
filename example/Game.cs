// The start: does BepInEx's part (it creates the plug-in) and the game's (a hosted run with one player, a Lunar cauldron,
// a printer and a chef) on the stand-ins in stubs/, then takes the player's input as typed commands, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BulkBrew.Example
{
    public class Game
    {
        /// <summary>
        /// Indexed by (int) ItemTier when the pickups are built, so the entries follow that enum's
        /// order: Tier1 white, Tier2 green, Tier3 red, Lunar blue, Boss yellow.
        /// </summary>
        private static readonly Color[] TierColours =
        {
            new Color(1f, 1f, 1f), new Color(0.47f, 0.84f, 0.24f), new Color(0.89f, 0.2f, 0.2f),
            new Color(0.19f, 0.55f, 0.98f), new Color(0.94f, 0.92f, 0.29f)
        };

        /// <summary>
        /// The one player: give adds to its inventory, inv reads it, and the chef takes ingredients
        /// from it through the body built in the constructor.
        /// </summary>
        public readonly CharacterMaster master = new CharacterMaster();
        public readonly Interactor interactor;
        public readonly CraftingController chef;
        public readonly Dictionary<string, GameObject> shops = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by the internal name passed to Item, not by the title, and without regard to case,
        /// so "give syringe 2" finds Syringe.
        /// </summary>
        private readonly Dictionary<string, ItemDef> items = new Dictionary<string, ItemDef>(StringComparer.OrdinalIgnoreCase);
        private readonly NetworkUser user;
        /// <summary>
        /// Null unless the program was started with --itemvault, in which case ShowInventory prints
        /// no vault line. When set, it is read as a static field holding a
        /// Dictionary&lt;NetworkUser, Dictionary&lt;PickupIndex, int&gt;&gt;.
        /// </summary>
        private readonly FieldInfo vaults;

        public static void Main(string[] args)
        {
            var game = new Game(args.Contains("--itemvault"));
            Console.WriteLine("commands: give ITEM N, inv, use cauldron|printer, hold none|shift|ctrl|both, click LABEL, " +
                "cell ITEM, rcell ITEM, cook RESULT COUNT ITEM..., screen");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                game.Execute(line);
            }
        }

        public Game(bool itemVault)
        {
            // BepInEx: the ItemVault mod when it is installed, then this plug-in on a GameObject of its own.
            if (itemVault)
            {
                var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ItemVault.dll"));
                vaults = assembly.GetType("ItemVault.ItemVaultPlugin").GetField("vaults");
            }
            // Created before the catalogs, the world and the run and stage events, as BepInEx
            // loads plug-ins before a run starts; anything the plug-in hooks on creation is in
            // place when those events fire at the end of this constructor.
            new GameObject("BepInEx_Manager").AddComponent<BulkBrewPlugin>();

            // The game's catalogs: a few items of each cauldron tier.
            var defs = new[]
            {
                Item("Syringe", "Soldier's Syringe", ItemTier.Tier1),
                Item("Crowbar", "Crowbar", ItemTier.Tier1),
                Item("Hoof", "Paul's Goat Hoof", ItemTier.Tier1),
                Item("HiddenToken", "Hidden Token", ItemTier.Tier1, hidden: true),
                Item("BoundCharm", "Bound Charm", ItemTier.Tier1, canRemove: false),
                Item("Feather", "Hopoo Feather", ItemTier.Tier2),
                Item("Bandolier", "Bandolier", ItemTier.Tier2),
                Item("Behemoth", "Brilliant Behemoth", ItemTier.Tier3),
                Item("Knurl", "Titanic Knurl", ItemTier.Boss)
            };
            // SetItemDefs numbers the items by array position, Syringe 0 through Knurl 8, and the
            // pickups built next copy those numbers, so this call must come first.
            ItemCatalog.SetItemDefs(defs);
            // SetEntries also numbers pickups by position, and this list keeps the item order, so
            // a pickup index equals its item index here: Feather is item 5 and pickup 5.
            PickupCatalog.SetEntries(defs.Select(item =>
            {
                var colour = TierColours[(int) item.tier];
                // The dark colour is the base at half strength: Tier2's (0.47, 0.84, 0.24) gives
                // (0.235, 0.42, 0.12).
                var dark = new Color(colour.r * 0.5f, colour.g * 0.5f, colour.b * 0.5f);
                return new PickupDef { itemIndex = item.itemIndex, nameToken = item.nameToken, baseColor = colour, darkColor = dark };
            }).ToArray());
            // The stub's Language.GetString returns the token itself for a missing entry, so
            // without this line PAUSE_QUIT would show as raw text.
            Language.strings["PAUSE_QUIT"] = "Quit";

            // Hosting: the server is active and the local client connected to it.
            NetworkServer.active = true;
            // The stub client passes its own connection to server handlers as the sender, and the
            // user below gets that same object, so a handler's conn equals this user's
            // connectionToClient.
            NetworkManager.singleton = new NetworkManager { client = new NetworkClient { isConnected = true } };
            user = new NetworkUser { master = master, connectionToClient = NetworkManager.singleton.client.connection };
            NetworkUser.readOnlyInstancesList.Add(user);
            LocalUserManager.readOnlyLocalUsersList.Add(new LocalUser { cachedMaster = master, currentNetworkUser = user });
            master.playerCharacterMasterController = new PlayerCharacterMasterController { networkUser = user };
            master.bodyInstanceObject = new GameObject("CommandoBody");
            // The body points back to the master, so its inventory is the master's; the chef
            // reaches it through the CharacterBody on the same GameObject as this Interactor.
            master.bodyInstanceObject.AddComponent<CharacterBody>().master = master;
            interactor = master.bodyInstanceObject.AddComponent<Interactor>();

            // Both shops cost three white items. The cauldron yields a Feather, a Tier2 item, and
            // the printer yields a Goat Hoof. These keys are the words that use accepts.
            shops["cauldron"] = Shop("LunarCauldron, WhiteToGreen", "Feather");
            shops["printer"] = Shop("Duplicator", "Hoof");
            var kitchen = new GameObject("MealPrep");
            // The crafting controller finds MealPrepController with GetComponent, so these
            // components must all sit on this one GameObject.
            kitchen.AddComponent<MealPrepController>().esm = kitchen.AddComponent<EntityStateMachine>();
            chef = kitchen.AddComponent<CraftingController>();
            chef.activator = interactor;

            Run.onRunStartGlobal?.Invoke(new Run());
            Stage.onStageStartGlobal?.Invoke(new Stage());
        }

        private ItemDef Item(string name, string title, ItemTier tier, bool hidden = false, bool canRemove = true)
        {
            // "Syringe" gives the token ITEM_SYRINGE_NAME and the icon key SyringeIcon, under
            // which the sprite is stored and which the item's asset reference names.
            var token = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            Language.strings[token] = title;
            Addressables.assets[name + "Icon"] = new Sprite { name = name + "Icon" };
            return items[name] = new ItemDef
            {
                name = name, nameToken = token, tier = tier, hidden = hidden, canRemove = canRemove,
                pickupIconSpriteReference = new AssetReference { RuntimeKey = name + "Icon" }
            };
        }

        // Three white items for one result.
        private GameObject Shop(string name, string result)
        {
            var shop = new GameObject(name);
            var purchase = shop.AddComponent<PurchaseInteraction>();
            purchase.costType = CostTypeIndex.WhiteItem;
            purchase.cost = 3;
            var terminal = shop.AddComponent<ShopTerminalBehavior>();
            // Pickup needs the filled catalogs, so shops can only be built after SetEntries; an
            // unknown result name throws from Item.
            terminal.pickupIndex = Pickup(result);
            terminal.dropVelocity = new Vector3(0f, 15f, 8f);
            return shop;
        }

        public ItemDef Item(string name) => items.TryGetValue(name, out var item) ? item : throw new ArgumentException("unknown item: " + name);

        public PickupIndex Pickup(string name) => PickupCatalog.FindPickupIndex(Item(name).itemIndex);

        public void Execute(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "give":
                        // A count that is not a number throws FormatException, and a missing word
                        // throws IndexOutOfRangeException; the catch below turns both into
                        // messages.
                        master.inventory.GiveItemPermanent(Item(words[1]).itemIndex, int.Parse(words[2]));
                        break;
                    case "inv":
                        ShowInventory();
                        break;
                    case "use":
                        interactor.AttemptInteraction(shops.TryGetValue(words[1], out var shop) ? shop : throw new ArgumentException("nothing to use: " + words[1]));
                        break;
                    case "hold":
                        // Each hold replaces the whole held set: "hold shift" then "hold ctrl"
                        // leaves only Ctrl, and "none" or any other word releases both.
                        Input.held.Clear();
                        if (words[1] == "shift" || words[1] == "both")
                        {
                            Input.held.Add(KeyCode.LeftShift);
                        }
                        if (words[1] == "ctrl" || words[1] == "both")
                        {
                            Input.held.Add(KeyCode.LeftControl);
                        }
                        break;
                    case "click":
                        // The words are rejoined with single spaces, and the minus sign U+2212
                        // becomes a hyphen on both sides, so typing "-" matches a button that
                        // shows "−".
                        var label = string.Join(" ", words.Skip(1)).Replace('−', '-');
                        Click(Buttons().FirstOrDefault(button => Label(button).Replace('−', '-') == label), PointerEventData.InputButton.Left, label);
                        break;
                    case "cell":
                    case "rcell":
                        // Cells are matched by their tooltip's title token rather than by visible
                        // text; cell clicks with the left button, rcell with the right.
                        var token = Item(words[1]).nameToken;
                        Click(Buttons().FirstOrDefault(button => button.GetComponent<TooltipProvider>()?.titleToken == token),
                            words[0] == "cell" ? PointerEventData.InputButton.Left : PointerEventData.InputButton.Right, words[1]);
                        break;
                    case "cook":
                        // result and resultCount are set before ToArray parses the ingredients, so
                        // a bad ingredient word leaves them changed and skips ConfirmSelection.
                        // "cook Feather 2 Syringe Crowbar" sets result 5, count 2 and ingredients
                        // [0, 1].
                        chef.result = Pickup(words[1]);
                        chef.resultCount = int.Parse(words[2]);
                        chef.ingredients = words.Skip(3).Select(Pickup).ToArray();
                        chef.ConfirmSelection();
                        break;
                    case "screen":
                        Console.WriteLine(Screen());
                        break;
                    default:
                        Console.WriteLine("unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
            {
                Console.WriteLine(ex is IndexOutOfRangeException ? "missing a word: " + line : ex.Message);
            }
        }

        private void ShowInventory()
        {
            // One entry for each known item, in the order the items were added; List drops those
            // with a count of zero.
            var carried = items.Values.Select(item => (item.name, master.inventory.GetItemCountPermanent(item.itemIndex)));
            Console.WriteLine("inventory: " + List(carried));
            if (vaults != null)
            {
                var all = (Dictionary<NetworkUser, Dictionary<PickupIndex, int>>) vaults.GetValue(null);
                var stored = all.TryGetValue(user, out var vault) ? vault : new Dictionary<PickupIndex, int>();
                Console.WriteLine("vault: " + List(stored.Select(kv => (ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(kv.Key).itemIndex).name, kv.Value))));
            }
        }

        /// <summary>
        /// Joins the nonzero entries as "Syringe ×2, Crowbar ×1"; with none, it gives an empty
        /// string.
        /// </summary>
        private static string List(IEnumerable<(string name, int count)> entries) =>
            string.Join(", ", entries.Where(entry => entry.count > 0).Select(entry => entry.name + " ×" + entry.count));

        /// <summary>
        /// Only the last pause screen in the list counts, and only its active buttons; with no
        /// screen the array is empty, so every click reports that no such button exists.
        /// </summary>
        private static Button[] Buttons() =>
            PauseScreenController.instancesList.LastOrDefault()?.gameObject.GetComponentsInChildren<Button>(false) ?? new Button[0];

        // The event system's part: a click reaches every click handler of the object.
        private static void Click(Button button, PointerEventData.InputButton which, string what)
        {
            if (button == null)
            {
                Console.WriteLine("no such button on the screen: " + what);
                return;
            }
            foreach (var handler in button.gameObject.GetComponents<IPointerClickHandler>())
            {
                handler.OnPointerClick(new PointerEventData { button = which });
            }
        }

        /// <summary>The open menu as the player sees it: its texts and, in brackets, its buttons.</summary>
        public string Screen()
        {
            var pause = PauseScreenController.instancesList.LastOrDefault();
            return pause != null ? Render(pause.rootPanel) : "(no menu open)";
        }

        private static string Render(Transform node)
        {
            if (!node.gameObject.activeSelf)
            {
                return "";
            }
            var button = node.GetComponent<Button>();
            var text = node.GetComponent<TextMeshProUGUI>();
            // A button shows as [label], and its children are not walked on their own, so its
            // texts appear only inside that label.
            if (button != null)
            {
                return "[" + Label(button) + "]";
            }
            if (text != null)
            {
                return Strip(text.text);
            }
            // Other nodes join their non-empty children, with a newline under a
            // VerticalLayoutGroup and two spaces otherwise. A vertical panel holding a title text
            // and a plain row of buttons A and B renders as "Title" with "[A]  [B]" on the next
            // line.
            var parts = Enumerable.Range(0, node.childCount).Select(i => Render(node.GetChild(i))).Where(part => part != "");
            return string.Join(node.GetComponent<VerticalLayoutGroup>() != null ? "\n" : "  ", parts);
        }

        private static string Label(Button button)
        {
            // A button with a tooltip titled "Soldier's Syringe" and an active text "3" gets the
            // label "Soldier's Syringe 3"; a button with no tooltip gets only its active texts.
            var texts = button.gameObject.GetComponentsInChildren<TextMeshProUGUI>(false).Select(text => Strip(text.text));
            var tooltip = button.GetComponent<TooltipProvider>();
            return string.Join(" ", tooltip != null ? texts.Prepend(Language.GetString(tooltip.titleToken)) : texts);
        }

        /// <summary>
        /// Removes every run of &lt;...&gt;, so "&lt;b&gt;Quit&lt;/b&gt;" becomes "Quit";
        /// angle-bracketed words inside the text itself are removed too.
        /// </summary>
        private static string Strip(string text) => Regex.Replace(text, "<[^>]+>", "");
    }
}
