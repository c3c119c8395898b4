/*
 * Lets the cauldron and the chef's meal prep process many batches in one use. Awake binds the
 * config, registers two server message handlers at every run and stage start, and installs Harmony
 * prefixes. On the cauldron path, the local player's interaction goes to BrewMenu, which later
 * calls SendBrew; the server then checks the whole choice in Brew before taking items and
 * delivering results. On the chef path, ConfirmSelectionPrefix records a batch amount in
 * cookAmounts, and BeginCookingPrefix uses it up once on the server. CookStateEnterPrefix shortens
 * the static durations of the cooking states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates.MealPrep;
using HarmonyLib;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BulkBrew
{
    // ═══════════════════════════════════════════════════════════════════════
    //  BulkBrew — два улучшения:
    //  1) Котёл: при использовании открывается меню — выбираете ингредиенты
    //     (из подходящих по редкости) и сколько раз сварить.
    //  2) Повар: при подтверждении рецепта готовится сразу несколько порций.
    //     Shift / Ctrl / Shift+Ctrl при «Подтвердить» дают ×10 / ×100 / ×1000.
    // ═══════════════════════════════════════════════════════════════════════
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public partial class BulkBrewPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.examplemodder.bulkbrew";
        public const string PluginName = "BulkBrew";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Message type ids used both by client Send calls and by server RegisterHandler, so sender
        /// and receiver must agree on them.
        /// </summary>
        private const short MsgBrew = 18830;
        private const short MsgCookAmount = 18831;

        /// <summary>
        /// Set in Awake so that the static Harmony prefixes can reach the plugin's Logger.
        /// </summary>
        internal static BulkBrewPlugin Instance;

        /// <summary>
        /// Gates AttemptInteractionPrefix; when false, every cauldron interaction goes through
        /// unchanged.
        /// </summary>
        internal static ConfigEntry<bool> CauldronMenu;
        /// <summary>
        /// Gates both ConfirmSelectionPrefix and BeginCookingPrefix.
        /// </summary>
        internal static ConfigEntry<bool> CookInBulk;
        /// <summary>
        /// Used only when no modifier key is held on confirm, and raised to at least 1 first, so 0
        /// or a negative value becomes 1.
        /// </summary>
        internal static ConfigEntry<int> CookAmount;
        /// <summary>
        /// Divides the cooking state durations; CookStateEnterPrefix treats anything below 0.1 as
        /// 0.1.
        /// </summary>
        internal static ConfigEntry<float> CookSpeed;

        private void Awake()
        {
            Instance = this;

            CauldronMenu = Config.Bind("Cauldron", "Menu", true,
                "Котёл: при использовании открывать меню выбора предметов и количества варок.");
            CookInBulk = Config.Bind("Chef", "CookInBulk", true,
                "Повар: Shift / Ctrl / Shift+Ctrl при подтверждении рецепта — готовить ×10 / ×100 / ×1000 (сколько хватит ингредиентов).");
            CookAmount = Config.Bind("Chef", "CookAmount", 10,
                "Повар: сколько раз готовить выбранный рецепт по кнопке «Подтвердить» (если ингредиентов меньше — сколько хватит). Shift / Ctrl / Shift+Ctrl вместо этого дают ×10 / ×100 / ×1000.");
            CookSpeed = Config.Bind("Chef", "CookSpeed", 4f,
                "Во сколько раз быстрее анимация готовки у повара (1 — как в игре).");

            // On run start, any pending chef amounts from an earlier run are dropped along with
            // the handler registration.
            Run.onRunStartGlobal += run =>
            {
                RegisterHandlers();
                cookAmounts.Clear();
            };
            Stage.onStageStartGlobal += _ => RegisterHandlers();

            // A Harmony prefix that returns false skips the patched method; the void
            // ConfirmSelectionPrefix always lets ConfirmSelection run afterwards.
            Harmony harmony = new Harmony(PluginGuid);
            harmony.Patch(AccessTools.Method(typeof(Interactor), nameof(Interactor.AttemptInteraction)),
                prefix: new HarmonyMethod(typeof(BulkBrewPlugin), nameof(AttemptInteractionPrefix)));
            harmony.Patch(AccessTools.Method(typeof(CraftingController), nameof(CraftingController.ConfirmSelection)),
                prefix: new HarmonyMethod(typeof(BulkBrewPlugin), nameof(ConfirmSelectionPrefix)));
            harmony.Patch(AccessTools.Method(typeof(MealPrepController), nameof(MealPrepController.BeginCookingServer)),
                prefix: new HarmonyMethod(typeof(BulkBrewPlugin), nameof(BeginCookingPrefix)));
            // All three state types share one prefix, which looks up the runtime type of the
            // entered state to know which duration to change.
            foreach (Type stateType in new[] { typeof(WaitToBeginCooking), typeof(Cooking), typeof(CookingToIdle) })
            {
                harmony.Patch(AccessTools.Method(stateType, "OnEnter"),
                    prefix: new HarmonyMethod(typeof(BulkBrewPlugin), nameof(CookStateEnterPrefix)));
            }
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        /// <summary>
        /// Does nothing on a machine without an active server, so pure clients never handle these
        /// messages.
        /// </summary>
        private void RegisterHandlers()
        {
            if (NetworkServer.active)
            {
                NetworkServer.RegisterHandler(MsgBrew, OnServerBrew);
                NetworkServer.RegisterHandler(MsgCookAmount, OnServerCookAmount);
            }
        }

        // ───────────────────────── общее ─────────────────────────

        /// <summary>Подключённый сетевой клиент или null.</summary>
        private static NetworkClient Client
        {
            // Returns null when there is no NetworkManager singleton or its client is not
            // connected; callers then send nothing.
            get
            {
                NetworkClient client = NetworkManager.singleton != null ? NetworkManager.singleton.client : null;
                return client != null && client.isConnected ? client : null;
            }
        }

        /// <summary>
        /// Linear search that matches the server-side connection of each NetworkUser; returns null
        /// when no user owns the connection.
        /// </summary>
        private static NetworkUser UserFromConnection(NetworkConnection conn)
        {
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user != null && user.connectionToClient == conn) return user;
            }
            return null;
        }

        /// <summary>
        /// Null when there is no first local user; the master may also be null before one is
        /// cached.
        /// </summary>
        internal static CharacterMaster LocalMaster()
        {
            LocalUser lu = LocalUserManager.GetFirstLocalUser();
            return lu != null ? lu.cachedMaster : null;
        }

        /// <summary>Редкость ингредиента, которым принимает котёл.</summary>
        internal static ItemTier? TierFor(CostTypeIndex cost)
        {
            // Only four cost types map to a tier; any other cost type gives null.
            switch (cost)
            {
                case CostTypeIndex.WhiteItem: return ItemTier.Tier1;
                case CostTypeIndex.GreenItem: return ItemTier.Tier2;
                case CostTypeIndex.RedItem: return ItemTier.Tier3;
                case CostTypeIndex.BossItem: return ItemTier.Boss;
            }
            return null;
        }

        internal static bool CanGive(ItemDef item, ItemTier tier)
        {
            // An item qualifies only if it exists, has exactly the requested tier, is not hidden
            // and is removable.
            return item != null && item.tier == tier && !item.hidden && item.canRemove;
        }

        // ───────────────────────── 1) Котёл ─────────────────────────

        /// <summary>Котёл: при использовании открываем меню вместо моментальной варки.</summary>
        private static bool AttemptInteractionPrefix(Interactor __instance, UnityEngine.GameObject interactableObject)
        {
            // Returning true lets the normal interaction run. That happens when the feature is
            // off, no target is given, or the interactor is not the local player's body.
            if (!CauldronMenu.Value || interactableObject == null) return true;

            CharacterMaster master = LocalMaster();
            if (master == null || master.GetBodyObject() != __instance.gameObject) return true;

            PurchaseInteraction purchase;
            ShopTerminalBehavior shop;
            // Cauldrons that are not available also keep the normal behaviour.
            if (!IsCauldron(interactableObject, out purchase, out shop) || !purchase.available) return true;

            try
            {
                BrewMenu.Open(interactableObject, purchase, shop);
                return false; // меню всё сделает само после выбора
            }
            catch (Exception ex)
            {
                Instance.Logger.LogError("Не удалось открыть меню котла: " + ex);
                // If the menu throws, the error is logged and the normal interaction goes ahead,
                // so the cauldron stays usable.
                return true;
            }
        }

        /// <summary>
        /// Entries with a zero or negative count are left out. For example, give {A:2, B:0} sends a
        /// single pair (A, 2). Nothing is sent when Client is null.
        /// </summary>
        internal static void SendBrew(UnityEngine.GameObject cauldron, int times, Dictionary<ItemIndex, int> give)
        {
            BrewMessage msg = new BrewMessage { cauldron = cauldron, times = times };
            foreach (KeyValuePair<ItemIndex, int> kv in give)
            {
                if (kv.Value <= 0) continue;
                msg.items.Add((int)kv.Key);
                msg.counts.Add(kv.Value);
            }
            NetworkClient client = Client;
            if (client != null) client.Send(MsgBrew, msg);
        }

        private void OnServerBrew(NetworkMessage netMsg)
        {
            BrewMessage msg = netMsg.ReadMessage<BrewMessage>();
            NetworkUser user = UserFromConnection(netMsg.conn);
            // The sender is identified from the connection, not from the message; a user with no
            // master or inventory is ignored.
            if (user == null || user.master == null || user.master.inventory == null) return;

            string err = Brew(user.master, msg);
            // Failures are only logged on the server; the client gets no reply.
            if (err != null) Logger.LogInfo("Котёл: " + err);
        }

        /// <summary>Серверная часть варки: проверяет выбор и выдаёт результат.</summary>
        private static string Brew(CharacterMaster master, BrewMessage msg)
        {
            PurchaseInteraction purchase;
            ShopTerminalBehavior shop;
            if (!IsCauldron(msg.cauldron, out purchase, out shop) || !purchase.available) return "это не котёл";

            // Assumes the cauldron's costType is one of the four tiers mapped by TierFor.
            ItemTier tier = TierFor(purchase.costType).Value;
            int times = Math.Max(1, Math.Min(msg.times, 10000)); // за один заход — не больше 10 000
            int ingredients = purchase.cost * times; // стоимость одной варки × количество

            Inventory inv = master.inventory;
            // проверяем весь выбор разом, прежде чем что-то списать
            Dictionary<ItemIndex, long> selected = new Dictionary<ItemIndex, long>();
            long total = 0;
            for (int i = 0; i < msg.items.Count; i++)
            {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)msg.items[i]);
                int count = msg.counts[i];
                if (!CanGive(item, tier) || count <= 0)
                    return "неверный выбор предметов";
                long sum;
                selected.TryGetValue(item.itemIndex, out sum);
                selected[item.itemIndex] = sum + count;
                // Sums as long so that many large int counts cannot wrap before the comparison
                // with ingredients.
                total += count;
            }
            foreach (KeyValuePair<ItemIndex, long> kv in selected)
            {
                // Compares against permanent item counts, which are also what is removed below.
                if (inv.GetItemCountPermanent(kv.Key) < kv.Value)
                    return "неверный выбор предметов";
            }
            // Choosing too few or too many items both reject the brew.
            if (total != ingredients) return $"выбрано {total} вместо {ingredients}";

            // The reward is the shop's current pickup and must be an item, not another pickup
            // kind.
            PickupDef reward = PickupCatalog.GetPickupDef(shop.CurrentPickupIndex());
            if (reward == null || reward.itemIndex == ItemIndex.None) return "в котле нет предмета";

            // всё сошлось — варим: ингредиенты сгорают, результат прилетает
            foreach (KeyValuePair<ItemIndex, long> kv in selected)
                inv.RemoveItemPermanent(kv.Key, (int)kv.Value);

            // Masters without a player controller give a null user; GiveToItemVault then returns
            // false and the results are dropped instead.
            NetworkUser user = master.playerCharacterMasterController != null
                ? master.playerCharacterMasterController.networkUser : null;
            if (!GiveToItemVault(user, reward.pickupIndex, times))
                DropResults(shop, reward.pickupIndex, times);

            Util.PlaySound("Play_UI_item_land_tier2", msg.cauldron);
            return null;
        }

        /// <summary>
        /// Cached reflection target: a static GiveToVault(NetworkUser, PickupIndex, int) method
        /// that returns bool.
        /// </summary>
        private static MethodInfo itemVaultGive;
        /// <summary>
        /// Makes the type lookup happen only once; after that a missing type stays missing.
        /// </summary>
        private static bool itemVaultChecked = false;

        /// <summary>Если установлен мод ItemVault — кладём результат варки в его хранилище.</summary>
        private static bool GiveToItemVault(NetworkUser user, PickupIndex pickup, int count)
        {
            // Returns false when the optional type or method is absent, when user is null, or when
            // the call throws; otherwise it returns the method's own bool result.
            if (!itemVaultChecked)
            {
                itemVaultChecked = true;
                Type t = Type.GetType("ItemVault.ItemVaultPlugin, ItemVault");
                if (t != null)
                    itemVaultGive = AccessTools.Method(t, "GiveToVault",
                        new[] { typeof(NetworkUser), typeof(PickupIndex), typeof(int) });
            }
            if (itemVaultGive == null || user == null) return false;
            try { return (bool)itemVaultGive.Invoke(null, new object[] { user, pickup, count }); }
            catch (Exception ex)
            {
                Instance.Logger.LogWarning("ItemVault не принял результат варки: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Если предмет не ушёл в хранилище — выбрасываем результат из котла дроплетами.
        /// </summary>
        private static void DropResults(ShopTerminalBehavior shop, PickupIndex pickup, int count)
        {
            // Falls back to the shop's own transform when no drop transform is set; dropVelocity
            // is local and is turned into world space.
            Transform dropTransform = shop.dropTransform != null ? shop.dropTransform : shop.transform;
            Vector3 baseVelocity = shop.transform.TransformVector(shop.dropVelocity);
            UniquePickup unique = new UniquePickup(pickup);
            // A count of 0 drops nothing. With count 4, the droplets leave at 0, 90, 180 and 270
            // degrees around the vertical axis.
            for (int i = 0; i < count; i++)
            {
                // один — по направлению котла, несколько — веером по кругу
                Vector3 velocity = count > 1
                    ? Quaternion.AngleAxis(360f * i / count, Vector3.up) * baseVelocity
                    : baseVelocity;
                PickupDropletController.CreatePickupDroplet(unique, dropTransform.position, velocity, false);
            }
        }

        // ───────────────────────── 2) Повар ─────────────────────────

        private static readonly Dictionary<NetworkUser, int> cookAmounts = new Dictionary<NetworkUser, int>();
        /// <summary>
        /// Keeps the first value seen for each state type, so repeated state entries divide the
        /// original value instead of shrinking it again and again.
        /// </summary>
        private static readonly Dictionary<Type, float> originalDurations = new Dictionary<Type, float>();

        /// <summary>
        /// Сколько раз готовить по зажатым клавишам
        /// (Shift / Ctrl / Shift+Ctrl — ×10 / ×100 / ×1000).
        /// </summary>
        internal static int ClickAmount()
        {
            // Shift+Ctrl is checked first, so holding both gives 1000, not 100.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (shift && ctrl) return 1000;
            if (ctrl) return 100;
            if (shift) return 10;
            return 1;
        }

        private static void ConfirmSelectionPrefix()
        {
            if (!CookInBulk.Value) return;
            int amount = ClickAmount();
            // A result of 1 means no modifier key, so the configured amount is used instead.
            if (amount == 1) amount = Math.Max(1, CookAmount.Value);

            // On the host, the amount is stored for the first local user without any message;
            // other clients send it to the server.
            if (NetworkServer.active)
            {
                // Хост: фиксируем для первого локального пользователя напрямую.
                LocalUser lu = LocalUserManager.GetFirstLocalUser();
                if (lu != null && lu.currentNetworkUser != null)
                    cookAmounts[lu.currentNetworkUser] = amount;
                return;
            }
            NetworkClient client = Client;
            if (client != null)
                client.Send(MsgCookAmount, new CookAmountMessage { amount = amount });
        }

        private void OnServerCookAmount(NetworkMessage netMsg)
        {
            CookAmountMessage msg = netMsg.ReadMessage<CookAmountMessage>();
            NetworkUser user = UserFromConnection(netMsg.conn);
            // Client values are clamped to 1..10000, the same ceiling Brew uses.
            if (user != null) cookAmounts[user] = Math.Max(1, Math.Min(msg.amount, 10000));
        }

        /// <summary>Старт готовки (сервер): если выбрана пачка — списываем ингредиенты за всю пачку.</summary>
        private static bool BeginCookingPrefix(MealPrepController __instance, Interactor activator,
            PickupIndex[] itemsToTake, PickupIndex reward, int count)
        {
            if (!CookInBulk.Value || activator == null || itemsToTake == null) return true;

            CharacterBody body = activator.GetComponent<CharacterBody>();
            NetworkUser user = body != null && body.master != null && body.master.playerCharacterMasterController != null
                ? body.master.playerCharacterMasterController.networkUser : null;
            int amount;
            if (user == null || !cookAmounts.TryGetValue(user, out amount)) return true;
            cookAmounts.Remove(user);
            if (amount <= 1 || body.inventory == null) return true;

            // сколько раз фактически хватит ингредиентов
            Dictionary<ItemIndex, int> recipe = new Dictionary<ItemIndex, int>();
            foreach (PickupIndex pickupIndex in itemsToTake)
            {
                PickupDef item = PickupCatalog.GetPickupDef(pickupIndex);
                // Any pickup that is not an item leaves the whole start to the original method.
                if (item == null || item.itemIndex == ItemIndex.None) return true; // нестандартное — оставляем базовое поведение
                int c;
                recipe.TryGetValue(item.itemIndex, out c);
                // Counts repeated entries, so a recipe that lists A twice needs 2 A per batch.
                recipe[item.itemIndex] = c + 1;
            }
            int times = amount;
            foreach (KeyValuePair<ItemIndex, int> need in recipe)
                times = Math.Min(times, body.inventory.GetItemCountPermanent(need.Key) / need.Value);
            // With enough for only one batch or none, the original method handles it.
            if (times <= 1) return true; // хватает на ≤1 варку — базовое поведение уже корректно

            foreach (KeyValuePair<ItemIndex, int> need in recipe)
            {
                // Ingredients for all batches are taken here, and one taken-orb is shown for each
                // distinct item.
                body.inventory.RemoveItemPermanent(need.Key, need.Value * times);
                __instance.CreateItemTakenOrb(activator.transform.position, __instance.gameObject,
                    PickupCatalog.FindPickupIndex(need.Key));
            }
            PickupDef rewardDef = PickupCatalog.GetPickupDef(reward);
            if (rewardDef != null && rewardDef.itemIndex != ItemIndex.None)
                body.inventory.GiveItemPermanent(rewardDef.itemIndex, count * (times - 1));

            // Запускаем обычную готовку — последнюю порцию выдаст сама игра.
            if (__instance.esm != null)
            {
                // Starts the normal cooking sequence with the single-batch pickups and reward,
                // then returns false so BeginCookingServer itself is skipped.
                WaitToBeginCooking waitState = new WaitToBeginCooking();
                waitState.pickupsToTake = new List<PickupIndex>(itemsToTake);
                waitState.pickupToDrop = reward;
                waitState.amountToDrop = count;
                __instance.esm.SetNextState(waitState);
            }
            Chat.AddMessage($"<color=#f2c46b>Повар: приготовлено ×{times}</color>");
            return false;
        }

        /// <summary>Анимация готовки (WaitToBeginCooking / Cooking / CookingToIdle): делим её длительность на коэффициент.</summary>
        private static void CookStateEnterPrefix(object __instance)
        {
            // Acts only on a static field named duration; without one, or with an instance field,
            // the state is left alone.
            Type type = __instance.GetType();
            FieldInfo durationField = AccessTools.Field(type, "duration");
            if (durationField == null || !durationField.IsStatic) return;
            float original;
            if (!originalDurations.TryGetValue(type, out original))
            {
                original = (float)durationField.GetValue(null);
                originalDurations[type] = original;
            }
            // For example, an original of 2 s with CookSpeed 4 becomes 0.5 s, while CookSpeed 0
            // divides by 0.1 and gives 20 s. Being static, the value applies to every instance of
            // that state.
            durationField.SetValue(null, original / Math.Max(0.1f, CookSpeed.Value));
        }
    }

    // ───────────────────────── 1) Котёл: состав нового сообщения ─────────────────────────

    internal class BrewMessage : MessageBase
    {
        public GameObject cauldron;
        public int times;
        public List<int> items = new List<int>();
        public List<int> counts = new List<int>();

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(cauldron);
            writer.Write(times);
            writer.Write(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                writer.Write(items[i]);
                writer.Write(counts[i]);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            cauldron = reader.ReadGameObject();
            times = reader.ReadInt32();
            // Reads at most 1000 pairs whatever count was written.
            int n = Math.Min(reader.ReadInt32(), 1000);
            items = new List<int>(n);
            counts = new List<int>(n);
            for (int i = 0; i < n; i++)
            {
                items.Add(reader.ReadInt32());
                counts.Add(reader.ReadInt32());
            }
        }
    }

    /// <summary>
    /// Carries the single batch amount from a client to the server, where OnServerCookAmount clamps
    /// it.
    /// </summary>
    internal class CookAmountMessage : MessageBase
    {
        public int amount;
        public override void Serialize(NetworkWriter writer) { writer.Write(amount); }
        public override void Deserialize(NetworkReader reader) { amount = reader.ReadInt32(); }
    }
}
