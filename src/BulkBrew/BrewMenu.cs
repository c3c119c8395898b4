/*
 * Lets the player choose how many times to brew at a cauldron and which carried items to hand
 * over, inside a submenu of the pause screen. Open builds the pause screen and submenu, attaches
 * this component and calls Build, which creates the widgets once. Every button changes the shared
 * state (times and the give selection) and then calls Refresh, which trims the selection to the
 * required total, updates the texts and rebuilds the item grid. Brew sends the selection only when
 * it exactly matches cost × times. RightClick forwards right clicks on grid cells to a callback.
 */
using System;
using System.Collections.Generic;
using GameImprovement.Ui;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BulkBrew
{
    /// <summary>
    /// Pick what goes into the cauldron and how many times. Opens as a submenu inside the pause screen.
    /// </summary>
    internal class BrewMenu : MonoBehaviour
    {
        /// <summary>
        /// Submenu from OpenSubmenu; its root carries this component and its box holds every widget
        /// built here.
        /// </summary>
        private Submenu menu;
        /// <summary>
        /// Pause screen controller; Close destroys the whole pause screen through it when it is
        /// set.
        /// </summary>
        private PauseScreenController pause;
        private GameObject cauldron;
        private PurchaseInteraction purchase;
        private ShopTerminalBehavior shop;
        /// <summary>
        /// Tier taken from the purchase cost type when the menu opens; Candidates keeps only items
        /// allowed for it.
        /// </summary>
        private ItemTier tier;

        /// <summary>
        /// Number of brews; the steppers, Max and AutoFill all keep it at 1 or more.
        /// </summary>
        private int times = 1;
        /// <summary>
        /// Chosen amount per item. Change removes entries that reach zero, so every stored value is
        /// positive and Selected is their sum.
        /// </summary>
        private readonly Dictionary<ItemIndex, int> give = new Dictionary<ItemIndex, int>();

        private TextMeshProUGUI timesText;
        private TextMeshProUGUI status;
        private RectTransform grid;
        private GameObject brewButton;

        // Item icons, looked up once per item.
        private static readonly Dictionary<ItemIndex, Sprite> icons = new Dictionary<ItemIndex, Sprite>();

        /// <summary>
        /// Throws InvalidOperationException when no PauseScreenController is found under the
        /// created pause screen. The anchors give a box covering the middle 64% of the width and
        /// 80% of the height.
        /// </summary>
        public static void Open(GameObject cauldron, PurchaseInteraction purchase, ShopTerminalBehavior shop)
        {
            var pause = PauseScreenController.InstantiatePauseScreen(true);
            var controller = pause != null ? pause.GetComponentInChildren<PauseScreenController>(true) : null;
            if (controller == null)
            {
                throw new InvalidOperationException("pause screen not found");
            }

            var menu = RoR2Ui.OpenSubmenu(controller, "BulkBrewMenu",
                new Vector2(0.18f, 0.1f), new Vector2(0.82f, 0.9f));
            var open = menu.root.AddComponent<BrewMenu>();
            open.menu = menu;
            open.pause = controller;
            open.cauldron = cauldron;
            open.purchase = purchase;
            open.shop = shop;
            open.tier = BulkBrewPlugin.TierFor(purchase.costType).Value;
            // Runs last because Build reads every field assigned above.
            open.Build();
        }

        private Inventory LocalInventory
        {
            get
            {
                // Without a local master this yields null, and Have then reports 0 for every item.
                var master = BulkBrewPlugin.LocalMaster();
                return master != null ? master.inventory : null;
            }
        }

        private void Build()
        {
            menu.Title("Котёл");

            var pickupDef = PickupCatalog.GetPickupDef(shop.CurrentPickupIndex());
            // Item name tinted with its base colour, or "?" when the pickup has no definition.
            var chosen = pickupDef != null ? "<color=#" + ColorUtility.ToHtmlStringRGB(pickupDef.baseColor) + ">" + Language.GetString(pickupDef.nameToken) + "</color>" : "?";
            menu.Text(menu.box, purchase.cost + " предм. за варку  →  1 " + chosen, 22f, TextAlignmentOptions.Center, Color.white);

            // Number of brews with ±1 / ±10 steppers.
            var amountRow = menu.Row(menu.box, 46f);
            timesText = menu.Text(amountRow, "", 24f, TextAlignmentOptions.BaselineLeft, RoR2Ui.HeaderText);
            // A height of -1 leaves the height alone and fixes only the width at 220.
            RoR2Ui.Size(timesText.gameObject, -1f, 220f);
            AddTimesButton(amountRow, "−10", -10);
            AddTimesButton(amountRow, "−1", -1);
            AddTimesButton(amountRow, "+1", +1);
            AddTimesButton(amountRow, "+10", +10);
            // MaxTimes can be 0 when nothing fits, so the floor keeps times at 1.
            menu.Button(amountRow, "Макс", () => { times = Math.Max(1, MaxTimes()); Refresh(); });

            status = menu.Text(menu.box, "", 18f, TextAlignmentOptions.Center, RoR2Ui.MutedText);

            // Item grid, scrollable.
            var list = menu.ScrollList(menu.box);
            // Cells are 84×84 with 8 px gaps; Refresh clears and refills this rect.
            grid = RoR2Ui.NewRect("Grid", list);
            var gridLayout = grid.gameObject.AddComponent<GridLayoutGroup>();
            gridLayout.cellSize = new Vector2(84f, 84f);
            gridLayout.spacing = new Vector2(8f, 8f);
            gridLayout.padding = new RectOffset(8, 8, 8, 8);

            // Actions.
            var actions = menu.Row(menu.box, 46f);
            menu.Button(actions, "Авто", delegate { AutoFill(); Refresh(); });
            menu.Button(actions, "Сбросить", delegate { give.Clear(); Refresh(); });
            // Kept so Refresh can show it only when the selection matches.
            brewButton = menu.Button(actions, "Сварить", Brew);
            menu.Button(actions, "Назад", Close);

            // First fill of the status line and the grid.
            Refresh();
        }

        private void AddTimesButton(Transform row, string label, int delta)
        {
            var button = menu.Button(row, label, () =>
            {
                // There is no upper bound, so times can exceed MaxTimes; e.g. times 5 with −10
                // gives 1.
                times = Math.Max(1, times + delta);
                Refresh();
            });
            RoR2Ui.Size(button, 46f, 90f);
        }

        private int Have(ItemIndex index)
        {
            var inventory = LocalInventory;
            // Counts permanent items only.
            return inventory != null ? inventory.GetItemCountPermanent(index) : 0;
        }

        /// <summary>
        /// Everything of the cauldron's tier that you actually carry, sorted by how many you have.
        /// </summary>
        private List<ItemDef> Candidates()
        {
            var candidates = new List<ItemDef>();
            for (var i = 0; i < ItemCatalog.itemCount; i++)
            {
                var item = ItemCatalog.GetItemDef((ItemIndex) i);
                // Keeps items giveable for this tier that the player holds at least one of.
                if (BulkBrewPlugin.CanGive(item, tier) && Have(item.itemIndex) > 0)
                {
                    candidates.Add(item);
                }
            }
            // Descending by count, e.g. counts 3, 7, 1 become 7, 3, 1, so AutoFill draws from the
            // largest stacks first.
            candidates.Sort((a, b) => Have(b.itemIndex).CompareTo(Have(a.itemIndex)));
            return candidates;
        }

        private int MaxTimes()
        {
            var available = 0;
            foreach (var item in Candidates())
            {
                available += Have(item.itemIndex);
            }
            // Integer division over all candidate stock: 17 items at cost 5 gives 3 brews. A cost
            // of 0 or less gives 0.
            return purchase.cost > 0 ? available / purchase.cost : 0;
        }

        private int Selected()
        {
            var sum = 0;
            foreach (var amount in give.Values)
            {
                sum += amount;
            }
            return sum;
        }

        private int Needed => purchase.cost * times;

        private int GiveOf(ItemIndex index)
        {
            return give.TryGetValue(index, out var amount) ? amount : 0;
        }

        /// <summary>
        /// Positive steps are capped by what is still needed and by the unselected stock of this
        /// item. Negative steps are only floored at zero. Example: need 10, selected 6, own 5 with
        /// 2 chosen, +10 becomes min(10, min(4, 3)) = 3, leaving 5 chosen.
        /// </summary>
        private void Change(ItemIndex index, int delta)
        {
            var amount = GiveOf(index);
            var remaining = Needed - Selected();
            if (delta > 0)
            {
                delta = Math.Min(delta, Math.Min(remaining, Have(index) - amount));
            }

            var updated = Math.Max(0, amount + delta);
            if (updated == 0)
            {
                give.Remove(index);
            }
            else
            {
                give[index] = updated;
            }
        }

        private void AutoFill()
        {
            // Clamps times to MaxTimes, with 1 as the floor, then adds only the missing remainder
            // on top of the existing selection. With cost 5, times 2 and stacks of 7 and 4, it
            // takes 7 from the first and 3 from the second.
            times = Math.Max(1, Math.Min(times, MaxTimes()));
            foreach (var item in Candidates())
            {
                var remaining = Needed - Selected();
                if (remaining <= 0)
                {
                    break;
                }
                Change(item.itemIndex, remaining);
            }
        }

        private void Refresh()
        {
            // Never send more than needed — trim until it fits.
            while (Selected() > Needed)
            {
                // Iterates over a copy of the keys because Change removes entries from give.
                foreach (var index in new List<ItemIndex>(give.Keys))
                {
                    if (Selected() <= Needed)
                    {
                        break;
                    }
                    Change(index, -(Selected() - Needed));
                }
            }

            timesText.text = "Варок: " + times;
            var selected = Selected();
            status.text = "Нужно отдать: " + Needed + "   ·   выбрано: " +
                (selected == Needed ? "<color=#77d14a>" : "<color=#f2c46b>") + selected + "</color>   ·   можно сварить максимум " +
                MaxTimes() + "\nЛКМ +1, Shift ×10, Ctrl ×100, ПКМ — убрать";
            // Needed > 0 also hides the button when the cost is zero.
            brewButton.SetActive(selected == Needed && Needed > 0);

            // The whole grid is rebuilt on every change, so outlines, counts and chosen amounts
            // always match the current state.
            Submenu.Clear(grid);
            foreach (var item in Candidates())
            {
                AddCell(item);
            }
        }

        private void AddCell(ItemDef item)
        {
            var index = item.itemIndex;
            var pickupDef = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(index));
            var colour = pickupDef != null ? pickupDef.baseColor : Color.white;

            var cell = RoR2Ui.NewRect("Cell", grid);
            var background = cell.gameObject.AddComponent<Image>();
            // Dark version of the item colour, at 35% brightness and nearly opaque.
            background.color = new Color(colour.r * 0.35f, colour.g * 0.35f, colour.b * 0.35f, 0.95f);

            // Selected cells get a highlighted outline, the others one in their colour.
            var outline = cell.gameObject.AddComponent<Outline>();
            outline.effectColor = GiveOf(index) > 0 ? RoR2Ui.HeaderText : colour;
            outline.effectDistance = new Vector2(2f, -2f);

            var button = cell.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() =>
            {
                // Change caps the amount, so a large click step only fills what is still needed.
                Change(index, BulkBrewPlugin.ClickAmount());
                Refresh();
            });

            // Right click takes some back out.
            cell.gameObject.AddComponent<RightClick>().action = () =>
            {
                Change(index, -BulkBrewPlugin.ClickAmount());
                Refresh();
            };

            var tooltip = cell.gameObject.AddComponent<TooltipProvider>();
            tooltip.titleToken = item.nameToken;
            tooltip.titleColor = pickupDef != null ? pickupDef.darkColor : Color.gray;
            tooltip.bodyToken = item.pickupToken;

            var icon = Icon(item);
            if (icon != null)
            {
                var image = RoR2Ui.NewRect("Icon", cell);
                RoR2Ui.Stretch(image, Vector2.zero, Vector2.one);
                image.offsetMin = new Vector2(6f, 6f);
                image.offsetMax = new Vector2(-6f, -6f);
                var picture = image.gameObject.AddComponent<Image>();
                picture.sprite = icon;
                picture.preserveAspect = true;
                // Lets clicks pass through the icon to the cell's button.
                picture.raycastTarget = false;
            }

            // How many you own, bottom-right.
            var count = menu.Text(cell, "x" + Have(index), 18f, TextAlignmentOptions.BottomRight, Color.white);
            RoR2Ui.Stretch(count.rectTransform, Vector2.zero, Vector2.one);
            count.rectTransform.offsetMax = new Vector2(-5f, -2f);
            count.fontStyle = FontStyles.Bold;
            count.outlineWidth = 0.25f;

            // Selected amount, top-left.
            if (GiveOf(index) > 0)
            {
                var chosen = menu.Text(cell, "→" + GiveOf(index), 20f, TextAlignmentOptions.TopLeft, RoR2Ui.HeaderText);
                RoR2Ui.Stretch(chosen.rectTransform, Vector2.zero, Vector2.one);
                chosen.rectTransform.offsetMin = new Vector2(5f, 0f);
                chosen.fontStyle = FontStyles.Bold;
                chosen.outlineWidth = 0.25f;
            }
        }

        private void Brew()
        {
            // Checks again because the cauldron object may have been destroyed while the menu was
            // open.
            if (Selected() != Needed || cauldron == null)
            {
                return;
            }
            // Passes the live selection dictionary; the menu closes right after.
            BulkBrewPlugin.SendBrew(cauldron, times, give);
            Close();
        }

        private void Close()
        {
            // Closes the whole pause screen when the controller is known, otherwise only the
            // submenu.
            if (pause != null)
            {
                pause.DestroyPauseScreen(true);
            }
            else
            {
                menu.Close();
            }
        }

        private static Sprite Icon(ItemDef item)
        {
            // Cached null entries fail this check, so items without an icon are looked up again on
            // every call.
            if (icons.TryGetValue(item.itemIndex, out var cached) && cached != null)
            {
                return cached;
            }

            Sprite sprite = item.pickupIconSprite;
            if (sprite == null && item.pickupIconSpriteReference != null && item.pickupIconSpriteReference.RuntimeKeyIsValid())
            {
                try
                {
                    // Blocks until the addressable sprite has loaded; any exception leaves the
                    // sprite null.
                    sprite = Addressables.LoadAssetAsync<Sprite>(item.pickupIconSpriteReference.RuntimeKey).WaitForCompletion();
                }
                catch (Exception)
                {
                    sprite = null;
                }
            }

            icons[item.itemIndex] = sprite;
            return sprite;
        }
    }

    /// <summary>Fires an action when this object is right clicked.</summary>
    internal class RightClick : MonoBehaviour, IPointerClickHandler
    {
        public UnityEngine.Events.UnityAction action;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the right button triggers the action; left clicks go to the cell's Button.
            if (eventData.button == PointerEventData.InputButton.Right && action != null)
            {
                action();
            }
        }
    }
}
