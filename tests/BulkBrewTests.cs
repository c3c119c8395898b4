/*
 * Tests that run BulkBrew inside a simulated game, sharing one static Game and one loaded plug-in
 * across every test. The constructor resets the shared inventory, pause screens, held keys and
 * recorded outputs before each test, and the assembly attribute turns off parallel runs because
 * all of this state is static. Tests drive play through text commands passed to Play, such as
 * give, use, click, hold, cell and cook. They then check inventory counts, spawned droplets, chat
 * lines, sounds and the rendered screen text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BulkBrew.Example;
using EntityStates.MealPrep;
using GameImprovement.Ui;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BulkBrew.Tests
{
    public class BulkBrewTests
    {
        // One game and one plug-in for all the tests: Harmony patches once a process.
        private static readonly Game game = Start();

        /// <summary>
        /// The cfg has to be written before the Game is built, because the load test expects
        /// CookAmount 5 and CookSpeed 2, and the other tests' arithmetic relies on both.
        /// </summary>
        private static Game Start()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", BulkBrewPlugin.PluginGuid + ".cfg"),
                "[Chef]\nCookAmount = 5\nCookSpeed = 2\n");
            return new Game(false);
        }

        // Each test plays a new run with an empty inventory and nothing open, held or recorded.
        public BulkBrewTests()
        {
            game.master.inventory = new Inventory();
            // ToArray takes a copy first, because DestroyPauseScreen removes the controller from
            // instancesList, and changing the list while iterating it would throw.
            foreach (var pause in PauseScreenController.instancesList.ToArray())
            {
                pause.DestroyPauseScreen(true);
            }
            Input.held.Clear();
            Interactor.interactions.Clear();
            PickupDropletController.droplets.Clear();
            Chat.messages.Clear();
            Util.sounds.Clear();
            // One test switches the server off and two tests turn off these options, so each test
            // puts them back here.
            NetworkServer.active = true;
            BulkBrewPlugin.CauldronMenu.Value = true;
            BulkBrewPlugin.CookInBulk.Value = true;
            Run.onRunStartGlobal(new Run());
        }

        private static GameObject Cauldron => game.shops["cauldron"];

        private static void Play(params string[] lines)
        {
            foreach (var line in lines)
            {
                game.Execute(line);
            }
        }

        private static int Count(string item) => game.master.inventory.GetItemCountPermanent(game.Item(item).itemIndex);

        private static void SendBrew(GameObject target, int times, params (string item, int count)[] give)
        {
            // This turns item names into an ItemIndex-keyed dictionary; ToDictionary throws if the
            // same item is listed twice.
            BulkBrewPlugin.SendBrew(target, times, give.ToDictionary(entry => game.Item(entry.item).itemIndex, entry => entry.count));
        }

        /// <summary>
        /// This calls BeginCookingServer directly for one portion, skipping the confirm step where
        /// held keys are read, so the tests can see what the server does on its own.
        /// </summary>
        private static void CookWithoutConfirm(params string[] ingredients)
        {
            game.chef.GetComponent<MealPrepController>().BeginCookingServer(game.interactor,
                ingredients.Select(game.Pickup).ToArray(), game.Pickup("Bandolier"), 1);
        }

        [Fact]
        public void Load_BindsTheCfgPatchesTheGameAndAnswersMessagesOnceARunStarts()
        {
            Assert.True(BulkBrewPlugin.CauldronMenu.Value);
            Assert.True(BulkBrewPlugin.CookInBulk.Value);
            Assert.Equal(5, BulkBrewPlugin.CookAmount.Value);
            Assert.Equal(2f, BulkBrewPlugin.CookSpeed.Value);
            // The plug-in is expected to have patched exactly six game methods.
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count());
            // 18830 carries a brew request and 18831 a cook amount; both must be registered for
            // Send to succeed.
            Assert.True(NetworkManager.singleton.client.Send(18830, new BrewMessage()));
            Assert.True(NetworkManager.singleton.client.Send(18831, new CookAmountMessage { amount = 1 }));
        }

        [Fact]
        public void CauldronMenu_OpensForTheLocalPlayer_ElseTheGamesOwnInteractionRuns()
        {
            Play("use cauldron");
            Assert.StartsWith("Котёл", game.Screen());
            Assert.Empty(Interactor.interactions);

            PauseScreenController.instancesList.Single().DestroyPauseScreen(true);
            Play("use printer");
            new GameObject("OtherPlayerBody").AddComponent<Interactor>().AttemptInteraction(Cauldron);
            Cauldron.GetComponent<PurchaseInteraction>().available = false;
            Play("use cauldron");
            Cauldron.GetComponent<PurchaseInteraction>().available = true;
            BulkBrewPlugin.CauldronMenu.Value = false;
            Play("use cauldron");

            // The printer, another player's body, an unavailable cauldron and the cauldron with
            // the menu option off each fall through to the game's own interaction, which makes
            // four.
            Assert.Equal(4, Interactor.interactions.Count);
            Assert.Empty(PauseScreenController.instancesList);
        }

        [Fact]
        public void BrewMenu_AutoThenBrew_TakesCostTimesBrewsAndDropsTheResults()
        {
            // A brew costs three items and the menu opens at one brew, so +1 asks for 6. Авто
            // fills this with all 5 Syringes and 1 Crowbar, leaving 3 Crowbars, and the two brews
            // drop two Feathers.
            Play("give Syringe 5", "give Crowbar 4", "use cauldron", "click +1", "click Авто", "click Сварить");

            Assert.Equal(0, Count("Syringe"));
            Assert.Equal(3, Count("Crowbar"));
            Assert.Equal(2, PickupDropletController.droplets.Count(droplet => droplet.pickup.pickupIndex.Equals(game.Pickup("Feather"))));
            Assert.Equal("Play_UI_item_land_tier2", Assert.Single(Util.sounds));
            Assert.Empty(PauseScreenController.instancesList);
        }

        [Fact]
        public void Chef_ShiftAtConfirm_CooksTenPortions_AllButTheLastIntoTheInventory()
        {
            // Shift asks for ten portions of Syringe, Syringe, Crowbar, which costs 20 Syringes
            // and 10 Crowbars. Nine Bandoliers go into the inventory and only the tenth drops.
            Play("give Syringe 30", "give Crowbar 12", "hold shift", "cook Bandolier 1 Syringe Syringe Crowbar");

            Assert.Equal(10, Count("Syringe"));
            Assert.Equal(2, Count("Crowbar"));
            Assert.Equal(9, Count("Bandolier"));
            Assert.Equal(game.Pickup("Bandolier"), Assert.Single(PickupDropletController.droplets).pickup.pickupIndex);
            Assert.Equal("<color=#f2c46b>Повар: приготовлено ×10</color>", Assert.Single(Chat.messages));
        }

        [Fact]
        public void ChefSpeed_DividesEachCookingStatesDurationByCookSpeed()
        {
            Play("give Syringe 1", "cook Bandolier 1 Syringe");

            // The expected values are 1, 3 and 1 seconds, each divided by CookSpeed 2.
            Assert.Equal(1f / 2, WaitToBeginCooking.duration);
            Assert.Equal(3f / 2, Cooking.duration);
            Assert.Equal(1f / 2, CookingToIdle.duration);
        }

        [Fact]
        public void AddPauseButton_PutsAWorkingCloneOfQuitJustAboveIt()
        {
            var pause = PauseScreenController.InstantiatePauseScreen(true).GetComponent<PauseScreenController>();
            var clicks = 0;
            // The clone must lose its LanguageTextMeshController, and clicking its label must
            // invoke the callback.
            var button = RoR2Ui.AddPauseButton(pause, "BulkBrewButton", "Котёл", () => clicks++);

            Assert.Equal("[Котёл]\n[Quit]", game.Screen());
            Assert.Null(button.GetComponentInChildren<LanguageTextMeshController>(true));
            Play("click Котёл");
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void ServerBrew_RefusesAnyFaultAndChangesNothing_BrewsBelowOneCountAsOne()
        {
            Play("give Syringe 5", "give HiddenToken 3", "give BoundCharm 3", "give Feather 3");

            // Every call here is refused: the wrong shop, three item kinds the cauldron does not
            // take, 6 Syringes asked of the 5 owned, and 2 items where one brew costs 3. Nothing
            // may drop or be taken.
            SendBrew(game.shops["printer"], 1, ("Syringe", 3));
            SendBrew(Cauldron, 1, ("Feather", 3));
            SendBrew(Cauldron, 1, ("HiddenToken", 3));
            SendBrew(Cauldron, 1, ("BoundCharm", 3));
            SendBrew(Cauldron, 2, ("Syringe", 6));
            SendBrew(Cauldron, 1, ("Syringe", 2));
            Assert.Empty(PickupDropletController.droplets);
            Assert.Equal(new[] { 5, 3, 3, 3 }, new[] { Count("Syringe"), Count("HiddenToken"), Count("BoundCharm"), Count("Feather") });

            // Zero brews counts as one, so 3 of the 5 Syringes are taken and one result drops.
            SendBrew(Cauldron, 0, ("Syringe", 3));
            Assert.Single(PickupDropletController.droplets);
            Assert.Equal(2, Count("Syringe"));
        }

        [Fact]
        public void BrewMenu_SelectsNoMoreThanNeededOrOwned_TakesBack_Trims_AndKnowsTheMost()
        {
            // Shift with a cell click selects as many as the remaining need allows. All 5 Syringes
            // go in, then 1 Crowbar fills the 6. The second Crowbar click adds nothing.
            Play("give Syringe 5", "give Crowbar 2", "use cauldron", "click +1", "hold shift", "cell Syringe", "cell Crowbar", "cell Crowbar");
            Assert.Contains("[Soldier's Syringe x5 →5]  [Crowbar x2 →1]", game.Screen());
            Assert.Contains("[Сварить]", game.Screen());

            // A right click takes one back, leaving 5 of the 6 needed, so the brew button
            // disappears.
            Play("hold none", "rcell Syringe");
            Assert.Contains("[Soldier's Syringe x5 →4]", game.Screen());
            Assert.DoesNotContain("[Сварить]", game.Screen());

            // Dropping to one brew trims the 5 selected items down to the 3 needed.
            Play("click −1");
            Assert.Contains("Нужно отдать: 3   ·   выбрано: 3", game.Screen());

            // With 7 items owned at 3 a brew, the most is 2.
            Play("click Макс");
            Assert.Contains("Варок: 2", game.Screen());
        }

        [Fact]
        public void Chef_FallsBackToTheGamesOwnCooking()
        {
            // Two Syringes afford only one portion even with shift held, and a single portion
            // drops rather than going into the inventory.
            Play("give Syringe 2", "hold shift", "cook Bandolier 1 Syringe Syringe");
            Assert.Equal(0, Count("Syringe"));

            Play("give Syringe 6");
            CookWithoutConfirm("Syringe", "Syringe");
            Assert.Equal(4, Count("Syringe"));

            // With bulk cooking off, the game's own cooking takes the plain cost. All three cooks
            // drop their result and post no chat line.
            BulkBrewPlugin.CookInBulk.Value = false;
            Play("cook Bandolier 1 Syringe Syringe");
            Assert.Equal(2, Count("Syringe"));

            Assert.Equal(0, Count("Bandolier"));
            Assert.Equal(3, PickupDropletController.droplets.Count);
            Assert.Empty(Chat.messages);
        }

        [Fact]
        public void Chef_AmountIsCookAmountWithoutKeys_AClientSendsIt_TheServerClampsIt()
        {
            // With no keys held, CookAmount 5 portions cost 5 Syringes.
            Play("give Syringe 20000", "cook Bandolier 1 Syringe");
            Assert.Equal(19995, Count("Syringe"));

            NetworkServer.active = false;
            // With the server off, holding ctrl sends 100 portions to the server, which costs 100
            // Syringes.
            Play("hold ctrl", "cook Bandolier 1 Syringe");
            Assert.Equal(19895, Count("Syringe"));

            // The server clamps a requested 20000 portions, so the next cook takes 10000.
            NetworkManager.singleton.client.Send(18831, new CookAmountMessage { amount = 20000 });
            CookWithoutConfirm("Syringe");
            Assert.Equal(9895, Count("Syringe"));
        }

        [Fact]
        public void Drop_OneResultLeavesStraightOut_SeveralFanRoundACircle()
        {
            Play("give Syringe 15");
            SendBrew(Cauldron, 1, ("Syringe", 3));
            SendBrew(Cauldron, 4, ("Syringe", 12));

            var velocities = PickupDropletController.droplets
                .Select(droplet => (Math.Round(droplet.velocity.x), Math.Round(droplet.velocity.y), Math.Round(droplet.velocity.z)));
            // The single result drops straight out along +z. The four results are spread at
            // quarter turns around a circle of radius 8, all with an upward speed of 15.
            Assert.Equal(new List<(double, double, double)> { (0, 15, 8), (0, 15, 8), (8, 15, 0), (0, 15, -8), (-8, 15, 0) }, velocities);
        }
    }
}
