/*
 * Covers two things that follow a cocoon: a haunted mask on a wrapped player, and cocoons left
 * hanging at round end that come back on a later landing. The mask tests put a mask on the local
 * player with MaskOn and wrap them with Wrap. They then check whether a struggle, a cut or death
 * springs a masked copy. The abandoned-cocoon tests write the record file in the config folder
 * directly, land with LandWithRecord and cut with CutOpen. They then check the loot, the small
 * spiders and what is left in the record.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class MaskAndAbandonedTests : RoundTest
    {

        private HauntedMaskItem MaskOn(PlayerControllerB p)
        {
            // Builds a mask with a NetworkObject and starts attaching it as if held by p. Type id
            // 5 is later expected on the masked copy.
            GameObject go = new GameObject("HauntedMask");
            go.AddComponent<NetworkObject>();
            HauntedMaskItem mask = go.AddComponent<HauntedMaskItem>();
            mask.maskTypeId = 5;
            mask.playerHeldBy = p;
            mask.BeginAttachToPlayer(new GameObject("HeadMask").transform);
            return mask;
        }

        private SandSpiderAI Wrap(PlayerControllerB victim)
        {
            // This sets a config value that stays for the rest of the test. No venom makes the
            // touch wrap at once. The 1.5 s run lets the spider settle before the touch, and 6 s
            // lets the wrap finish.
            Plugin.VenomSeconds.Value = 0f;
            SandSpiderAI spider = Round.SpawnSpider(victim.transform.position + new Vector3(1f, 0f, 0f));
            Engine.Run(1.5f, 0.05f);
            spider.OnCollideWithPlayer(victim.playerCollider);
            Engine.Run(6f, 0.05f);
            return spider;
        }

        // A teammate's game asks the host to release player 0 by a cut.
        private void TeammateCutsMeDown()
        {
            Round.AddPlayer(1, Round.Indoors + new Vector3(0f, 0f, 3f));
            // Adds player 1 first, then hands the host a RequestRelease as received from client 1,
            // with the payload passed as given.
            Round.Net.CustomMessagingManager.Receive("SpiderCocoon.RequestRelease", 1, new byte[] { 0, 1 });
        }

        [Fact]
        public void WrappingCancelsAMaskTakeoverEvenWithTheTrapOff()
        {
            Plugin.MaskTrap.Value = false;
            HauntedMaskItem mask = MaskOn(Round.LocalPlayer);
            // The private head-mask field is read before the wrap so the assert can show the
            // object was destroyed afterwards. Unity's == compares a destroyed object equal to
            // null.
            Transform head = (Transform)typeof(HauntedMaskItem).GetField("currentHeadMask", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(mask);
            Wrap(Round.LocalPlayer);
            Assert.True(Logged("Player 0 was wrapped while a mask was taking them over: the takeover is cancelled"));
            Assert.True(head == null);
            // With the trap off, only the cancellation is logged, never the wrapped-with-a-mask
            // line.
            Assert.False(Logged("was wrapped with a mask on"));
        }

        [Fact]
        public void StrugglingFreeWithAMaskOnSpringsNothing()
        {
            Plugin.StrugglePresses.Value = 5;
            PlayerControllerB victim = Round.LocalPlayer;
            MaskOn(victim);
            SandSpiderAI spider = Wrap(victim);
            PlayerControllerB mate = Round.AddPlayer(1, victim.transform.position + new Vector3(0f, 0f, 3f));
            spider.HitEnemy(1, mate, true);
            Engine.Run(1f, 0.05f);
            for (int i = 0; i < 8; i++)
                Tap(Plugin.StruggleKey.Value, 0.05f);
            Engine.Run(3f, 0.05f);
            Assert.True(Logged("Player 0 struggled free of the cocoon."));
            Assert.False(victim.isPlayerDead);
            Assert.False(Logged("Mask trap"));
        }

        [Fact]
        public void MaskTrapSpringsAMaskedOnTheFirstCut()
        {
            PlayerControllerB victim = Round.LocalPlayer;
            MaskOn(victim);
            SandSpiderAI spider = Wrap(victim);
            // The cocoon is hung and then cut by a teammate. The masked copy must mimic the
            // victim, keep type 5, and take over the dead victim's redirect.
            spider.SpiderHangBodyServerRpc();
            Engine.Run(2f, 0.05f);
            TeammateCutsMeDown();
            Engine.Run(4f, 0.05f);
            MaskedPlayerEnemy masked = Object.FindObjectsOfType<MaskedPlayerEnemy>().FirstOrDefault();
            Assert.NotNull(masked);
            Assert.Equal(victim, masked.mimickingPlayer);
            Assert.Equal(5, masked.maskTypeIndex);
            Assert.True(victim.isPlayerDead);
            Assert.Equal(masked, victim.redirectToEnemy);
        }

        [Fact]
        public void MaskTrapSpringsFromADeadVictimsCocoonToo()
        {
            // A 2 s hang lets the victim die within the 4 s run. No masked exists until the cut,
            // which must then spawn exactly one.
            Plugin.HangSeconds.Value = 2f;
            PlayerControllerB victim = Round.LocalPlayer;
            MaskOn(victim);
            Wrap(victim).SpiderHangBodyServerRpc();
            Engine.Run(4f, 0.05f);
            Assert.True(victim.isPlayerDead);
            Assert.Empty(Object.FindObjectsOfType<MaskedPlayerEnemy>());
            TeammateCutsMeDown();
            Engine.Run(4f, 0.05f);
            MaskedPlayerEnemy masked = Object.FindObjectsOfType<MaskedPlayerEnemy>().Single();
            Assert.Equal(victim, masked.mimickingPlayer);
            Assert.Equal(masked, victim.redirectToEnemy);
        }

        /// <summary>
        /// Each record line reads save;level;count, for example "LCSaveFile1;9 Proving Ground;2".
        /// </summary>
        private static string Record => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Landevia.HungToDry.Abandoned.txt");

        private GameObject LandWithRecord(params string[] lines)
        {
            Plugin.JumpingSpiders.Value = 0;
            // Writes the record, ends the round and lands again with jumpers off. Returns the
            // first abandoned cocoon object, or null if none spawned.
            System.IO.File.WriteAllLines(Record, lines);
            Round.EndRound();
            Round.LoadLevel();
            Engine.Frame();
            return Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "HungToDry.AbandonedCocoon");
        }

        private void CutOpen(GameObject cocoon)
        {
            // Puts the player 1.5 m away. The cursor tip check confirms the cocoon is in reach
            // before the key is held CutDownSeconds plus 0.3 s.
            Round.MovePlayer(Round.LocalPlayer, cocoon.transform.position + new Vector3(1.5f, 0f, 0f));
            Engine.Run(1.5f, 0.05f);
            Assert.Equal("[Hold E] Cut the cocoon open", Round.LocalPlayer.cursorTip.text);
            Keyboard.current.Press(Plugin.CutDownKey.Value);
            Engine.Run(Plugin.CutDownSeconds.Value + 0.3f, 0.05f);
            Keyboard.current.Release(Plugin.CutDownKey.Value);
            Engine.Run(2f, 0.05f);
        }

        [Fact]
        public void CocoonLeftHangingIsRecordedUpToTwoAndHangsThereNextLandingUntilAPlayerComesNear()
        {
            Plugin.JumpingSpiders.Value = 0;
            // This save already has 2 waiting on the level. One more hung cocoon would make 3, but
            // the record still reads 2 and the log says "now 2", so the count stops at two.
            System.IO.File.WriteAllLines(Record, new[] { "LCSaveFile1;9 Proving Ground;2" });
            SandSpiderAI spider = Wrap(Round.LocalPlayer);
            spider.SpiderHangBodyServerRpc();
            Engine.Run(1f, 0.05f);
            Round.EndRound();
            Assert.Equal(new[] { "LCSaveFile1;9 Proving Ground;2" }, System.IO.File.ReadAllLines(Record));
            Assert.True(Logged("Abandoned cocoons: 1 left behind on 9 Proving Ground (now 2 waiting there)."));

            Round.MovePlayer(Round.LocalPlayer, Round.Outdoors);
            Round.LoadLevel();
            Engine.Run(1f, 0.05f);
            // The next landing must spawn both cocoons at least 10 m apart, each with its body
            // hung above 1 m local height.
            GameObject[] cocoons = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == "HungToDry.AbandonedCocoon").ToArray();
            Assert.Equal(2, cocoons.Length);
            Assert.True(Vector3.Distance(cocoons[0].transform.position, cocoons[1].transform.position) >= 10f);
            Transform body = cocoons[0].transform.Find("Cocoon");
            Assert.True(body.localPosition.y > 1f);
            // A player 11 m away is near enough to make the body drop to between 0.25 and 1 and
            // turn 90° about z.
            Round.MovePlayer(Round.LocalPlayer, cocoons[0].transform.position + new Vector3(0f, 0f, 11f));
            Engine.Run(2f, 0.05f);
            Assert.InRange(body.localPosition.y, 0.25f, 1f);
            Assert.Equal(90f, body.localEulerAngles.z, 1);
        }

        [Fact]
        public void CuttingALootCocoonOpenGivesValuableScrapAndSpendsTheRecord()
        {
            Plugin.AbandonedCocoonLootChance.Value = 100;
            GameObject cocoon = LandWithRecord("LCSaveFile1;9 Proving Ground;1");
            CutOpen(cocoon);
            Assert.True(Logged("was cut open; it held Brass Lamp worth"));
            GrabbableObject loot = Round.Manager.spawnedScrapContainer.GetComponentInChildren<GrabbableObject>();
            // With loot chance 100 the cocoon always holds scrap, here worth 52 to 87. Cutting it
            // destroys the cocoon and spends its only record line, leaving the file empty.
            Assert.InRange(loot.scrapValue, 52, 87);
            Assert.True(cocoon == null);
            Assert.Empty(System.IO.File.ReadAllLines(Record));
        }

        [Fact]
        public void SpiderCocoonReleasesAClampedCrewCappedCountOfSmallSpiders()
        {
            // Loot chance 0 forces the spider outcome. The settings ask for 12, with a max of 2
            // and a scale of 0.3, and exactly 4 spiderlings must burst out, each at 0.3 scale.
            Plugin.AbandonedCocoonLootChance.Value = 0;
            Plugin.AbandonedCocoonSpiders.Value = 12;
            Plugin.AbandonedCocoonSpidersMax.Value = 2;
            Plugin.AbandonedCocoonSpiderScale.Value = 0.3f;
            CutOpen(LandWithRecord("LCSaveFile1;9 Proving Ground;1"));
            Assert.True(Logged("is wriggling: spiders are coming."));
            Assert.True(Logged("4 spider(s) burst out"));
            SandSpiderAI[] spiders = Object.FindObjectsOfType<SandSpiderAI>().Where(Spiderling.Is).ToArray();
            Assert.Equal(4, spiders.Length);
            Assert.All(spiders, sp => Assert.Equal(0.3f, sp.transform.localScale.x, 3));
        }

        [Fact]
        public void ResettingTheShipClearsOnlyThisSavesRecordAndDropsCorruptLines()
        {
            // Reset must keep only the other save's line. It drops this save's valid line, the
            // line without fields, and the line whose count is not a number.
            System.IO.File.WriteAllLines(Record, new[] { "OtherSave;9 Proving Ground;2", "LCSaveFile1;9 Proving Ground;2", "garbage", "LCSaveFile1;Vow;x" });
            Round.ResetShip();
            Assert.Equal(new[] { "OtherSave;9 Proving Ground;2" }, System.IO.File.ReadAllLines(Record));
        }

        [Fact]
        public void SpiderlingOnlyBitesAndNeverCarries()
        {
            Plugin.AbandonedCocoonLootChance.Value = 0;
            Plugin.AbandonedCocoonSpiders.Value = 1;
            Plugin.AbandonedCocoonSpidersMax.Value = 1;
            CutOpen(LandWithRecord("LCSaveFile1;9 Proving Ground;1"));
            SandSpiderAI spiderling = Object.FindObjectsOfType<SandSpiderAI>().Single(Spiderling.Is);
            PlayerControllerB me = Round.LocalPlayer;
            Engine.Run(2f, 0.05f);
            spiderling.OnCollideWithPlayer(me.playerCollider);
            // Two touches in a row must cost only one bite, and must neither cocoon nor venom the
            // player.
            spiderling.OnCollideWithPlayer(me.playerCollider);
            Engine.Run(1f, 0.05f);
            Assert.Equal(100 - Plugin.AbandonedCocoonSpiderBite.Value, me.health);
            Assert.False(Cocoon.IsCocooned(me) || Cocoon.IsVenomed(me));

            PlayerControllerB mate = Round.AddPlayer(1, spiderling.transform.position);
            mate.KillPlayer(Vector3.zero);
            // The grab is asked for directly, and the dead teammate's body must stay unattached.
            spiderling.GrabBodyClientRpc(1);
            Assert.Null(mate.deadBody.attachedTo);
        }
    }
}
