/*
 * Checks what a Bracken and a loot bug do with a victim the spider has bitten and hung: notice it,
 * wait, hide, carry the cocoon away in different styles, back off or give up. Each test builds the
 * scene with Hang, which makes the steal certain and undelayed. It then changes single Plugin
 * settings and spawns the thief. Time advances in 0.05 s steps, so distance and timer checks run
 * many times between assertions. Outcomes are read from log lines, the thief's carrying flag,
 * where the dead body is attached and the animator's state.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class ThiefTests : RoundTest
    {
        private PlayerControllerB Victim => Round.LocalPlayer;
        /// <summary>
        /// Body part 6 of the victim's dead body is the reference point for every distance to the
        /// cocoon.
        /// </summary>
        private Vector3 Head => Victim.deadBody.bodyParts[6].transform.position;

        /// <summary>
        /// Chance is set to 100% and delay to 0 before the bite, so the setup itself is
        /// predictable. Tests that want a delay or a zero chance change the value after Hang
        /// returns. The extra frame lets the hang settle before any thief is spawned.
        /// </summary>
        private SandSpiderAI Hang(Vector3 at)
        {
            Plugin.BrackenStealChancePercent.Value = 100f;
            Plugin.BrackenStealDelaySeconds.Value = 0f;
            SandSpiderAI spider = BittenAndHungAt(at);
            Engine.Frame();
            return spider;
        }

        /// <summary>
        /// Only horizontal distance counts, because both heights are zeroed. For example, (0, 5, 3)
        /// and (4, 0, 0) are 5 m apart.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        /// <summary>
        /// Searches the whole hierarchy, inactive children included, for an exact name match. It
        /// returns null when nothing matches, which one test forces by renaming a bone.
        /// </summary>
        private static Transform Bone(Component c, string name)
        {
            foreach (Transform t in c.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        [Fact]
        public void BrackenWaitsTheDelayThenCarriesTheCocoonToItsLairWithExtraTime()
        {
            Plugin.BrackenAmbush.Value = false;
            Plugin.HangSeconds.Value = 6f;
            Hang(Round.Indoors);
            // A 3 s delay, set after the hang, is what the Bracken spawned next must wait out.
            Plugin.BrackenStealDelaySeconds.Value = 3f;
            FlowermanAI b = Round.SpawnBracken(Round.Indoors + new Vector3(0f, 0f, 8f));
            // After 2.5 s the Bracken, spawned 8 m away, must have noticed the victim and come
            // within 2 m of it. It must not have picked it up yet, because the 3 s delay has not
            // passed.
            Engine.Run(2.5f, 0.05f);
            Assert.True(Logged("Bracken has noticed a wrapped victim (7."));
            Assert.InRange(Flat(b.transform.position, Head), 0f, 2f);
            Assert.False(b.carryingPlayerBody);
            Engine.Run(7.5f, 0.05f);
            Assert.True(Logged("A Bracken carries player 0's cocoon away."));
            Assert.True(Logged("Bracken puts the cocoon down at its lair."));
            Assert.InRange(Flat(Head, b.favoriteSpot.position), 0f, 4f);
            Assert.False(Victim.isPlayerDead);
            // A 6 s hang would be over after the ten seconds run here. So 25 to 27 s left shows
            // the carry to the lair added time, and the victim is still alive.
            Assert.InRange(Cocoon.SecondsLeft(Cocoon.ActiveStates[0]), 25f, 27f);
        }

        [Fact]
        public void BrackenIgnoresCocoonsBeyondNoticeAndNeverStealsAtChanceZero()
        {
            // Debug logging is on so that the notice-range and roll decisions appear in the log.
            Plugin.DebugLogging.Value = true;
            Plugin.BrackenNoticeMeters.Value = 5f;
            Hang(Round.Indoors);
            Plugin.BrackenStealChancePercent.Value = 0f;
            // The Bracken is 8 m away, beyond the 5 m notice range.
            FlowermanAI b = Round.SpawnBracken(Round.Indoors + new Vector3(0f, 0f, 8f));
            Engine.Run(1f, 0.05f);
            Assert.True(Logged("outside its notice range of 5 m"));
            // Widening the range to 25 m brings the cocoon into range. At a 0% chance the roll
            // must still fail, so the Bracken never notices it or carries it.
            Plugin.BrackenNoticeMeters.Value = 25f;
            Engine.Run(5f, 0.05f);
            Assert.True(Logged("but passed: rolled"));
            Assert.False(Logged("Bracken has noticed"));
            Assert.False(b.carryingPlayerBody);
        }

        [Fact]
        public void BrackenGivesUpWhenATeammateComesToTheCocoon()
        {
            Plugin.BrackenAmbush.Value = false;
            Hang(Round.Indoors);
            // A 30 s delay keeps the Bracken following instead of stealing while the teammate
            // arrives.
            Plugin.BrackenStealDelaySeconds.Value = 30f;
            FlowermanAI b = Round.SpawnBracken(Round.Indoors + new Vector3(0f, 0f, 8f));
            Engine.Run(1f, 0.05f);
            Assert.True(Logged("is following them"));
            // Player 1 appears 4 m from the body along x, at ground height.
            Round.AddPlayer(1, new Vector3(Head.x + 4f, 0f, Head.z));
            Engine.Run(0.5f, 0.05f);
            Assert.True(Logged("Bracken gives up on the victim."));
            // Dropping the delay to zero afterwards must not restart the steal: once the Bracken
            // gives up it stays off.
            Plugin.BrackenStealDelaySeconds.Value = 0f;
            Engine.Run(2f, 0.05f);
            Assert.False(b.carryingPlayerBody);
        }

        [Fact]
        public void BrackenGivesUpAfterItsGiveUpSeconds()
        {
            Plugin.BrackenAmbush.Value = false;
            Plugin.BrackenGiveUpSeconds.Value = 6f;
            Hang(Round.Indoors);
            Plugin.BrackenStealDelaySeconds.Value = 60f;
            Round.SpawnBracken(Round.Indoors + new Vector3(0f, 0f, 8f));
            // After 5 s of following, the 6 s give-up time has not yet passed. The next 1.5 s
            // crosses it.
            Engine.Run(5f, 0.05f);
            Assert.True(Logged("is following them"));
            Assert.False(Logged("Bracken gives up on the victim."));
            Engine.Run(1.5f, 0.05f);
            Assert.True(Logged("Bracken gives up on the victim."));
        }

        [Fact]
        public void BrackenHidesInTheBandUntilTheSpiderHasGone()
        {
            SandSpiderAI spider = Hang(Round.Corridor);
            FlowermanAI b = Round.SpawnBracken(Round.Indoors);
            // Twelve half-second steps make 6 s in all. Each step moves the spider 0.5 m forward
            // or back, so it stays by the cocoon, and the Bracken keeps to its hiding place.
            for (int i = 0; i < 12; i++)
            {
                spider.transform.position += new Vector3(0f, 0f, i % 2 == 0 ? 0.5f : -0.5f);
                Engine.Run(0.5f, 0.05f);
            }
            Assert.True(Logged("Bracken is in its hiding place, waiting."));
            // The hiding place must be 8 to 16 m from the body.
            Assert.InRange(Vector3.Distance(b.transform.position, Head), 8f, 16f);
            Assert.False(b.carryingPlayerBody);
            // With the spider dead, the hung cocoon is left unguarded, so the Bracken must come
            // out and take it within 3 s.
            spider.KillEnemyOnOwnerClient();
            Engine.Run(3f, 0.05f);
            Assert.True(Logged("Bracken leaves its hiding place: the cocoon is hung and the spider is out of sight."));
            Assert.True(b.carryingPlayerBody);
        }

        [Fact]
        public void BrackenLeavesItsHidingPlaceWhenPatienceRunsOut()
        {
            Plugin.BrackenAmbushPatienceSeconds.Value = 5f;
            SandSpiderAI spider = Hang(Round.Corridor);
            FlowermanAI b = Round.SpawnBracken(Round.Indoors);
            // At most 10 s of the same back-and-forth. The loop stops early once the Bracken
            // carries the body, because patience (5 s) ends the wait.
            for (int i = 0; i < 20 && !b.carryingPlayerBody; i++)
            {
                spider.transform.position += new Vector3(0f, 0f, i % 2 == 0 ? 0.5f : -0.5f);
                Engine.Run(0.5f, 0.05f);
            }
            Assert.True(Logged("Bracken leaves its hiding place: it has waited 5 s"));
            Assert.True(b.carryingPlayerBody);
        }

        [Fact]
        public void BrackenWithNoHidingSpotGoesStraightForTheCocoon()
        {
            // The ambush setting is left as it is here. A victim hung at Round.Indoors, unlike one
            // in the corridor, must give no hiding spot, so the Bracken goes straight in.
            Hang(Round.Indoors);
            FlowermanAI b = Round.SpawnBracken(Round.Indoors + new Vector3(0f, 0f, 8f));
            Engine.Run(3f, 0.05f);
            Assert.True(Logged("Bracken found no hiding spot near the victim, going straight for it."));
            Assert.True(b.carryingPlayerBody);
        }

        [Theory]
        [InlineData("Shoulder")]
        [InlineData("shoulders")]
        [InlineData("Drag")]
        [InlineData("Hand")]
        public void BrackenCarriesTheCocoonInItsStyle(string style)
        {
            Plugin.BrackenAmbush.Value = false;
            Plugin.BrackenCarryStyle.Value = style;
            Hang(Round.Indoors);
            FlowermanAI b = Round.SpawnBracken(Round.Indoors + new Vector3(0f, 0f, 8f));
            // Layer 1 is forced to full weight first, so the check below shows that the carry sets
            // it back to 0 for every style but Hand.
            b.creatureAnimator.SetLayerWeight(1, 1f);
            RunUntil(() => b.carryingPlayerBody, 5f);
            Engine.Run(0.3f, 0.05f);
            Transform at = Victim.deadBody.attachedTo;
            Assert.Equal(style == "Hand", b.creatureAnimator.GetBool("carryingBody"));
            Assert.Equal(style == "Hand" ? 1f : 0f, b.creatureAnimator.GetLayerWeight(1));
            Assert.Equal(style == "Shoulder", Quaternion.Angle(Bone(b, "Arm1.R").localRotation, Quaternion.identity) > 1f);
            if (style == "Hand")
            {
                Assert.Equal(b.rightHandGrip, at);
                return;
            }
            // For example, the drag offset puts the body 0.9 m up and 1.2 m behind the Bracken,
            // and the shoulder offset 0.75 m to the side and 2.7 m up.
            Vector3 want = style == "Drag" ? new Vector3(0f, 0.9f, -1.2f) : new Vector3(0.75f, 2.7f, 0.1f);
            Assert.Equal(b.transform, at.parent);
            Assert.InRange(Vector3.Distance(want, at.localPosition), 0f, 0.01f);
        }

        [Fact]
        public void BrackenWithoutArmBonesWarnsOnceAndStillCarries()
        {
            Plugin.BrackenAmbush.Value = false;
            Hang(Round.Indoors);
            FlowermanAI b = Round.SpawnBracken(Round.Indoors + new Vector3(0f, 0f, 8f));
            // Renaming the right arm bone makes the bone lookup fail, so the carry has to go ahead
            // without the arm pose.
            Bone(b, "Arm1.R").name = "Arm1";
            Engine.Run(3f, 0.05f);
            Assert.True(b.carryingPlayerBody);
            // Over three seconds of frames the warning must appear exactly once, not once per
            // frame.
            Assert.Single(Log.FindAll(l => l.Contains("Bracken arm bones not found; the arm pose is skipped.")));
        }

        [Fact]
        public void LootBugCarriesTheCocoonRearedUpToItsNest()
        {
            Plugin.LootBugCarryHeight.Value = 1.8f;
            Plugin.LootBugRearUpDegrees.Value = 40f;
            Hang(Round.Indoors);
            HoarderBugAI h = Round.SpawnLootBug(Round.Indoors + new Vector3(0f, 0f, 11f));
            RunUntil(() => Logged("A loot bug carries"), 5f);
            Engine.Run(0.5f, 0.05f);
            Transform at = Victim.deadBody.attachedTo;
            Assert.Equal(h.transform, at.parent);
            Assert.Equal(1.8f, at.localPosition.y, 3);
            // The loot bug's animation container must be pitched back by the 40 degrees set above,
            // within 3 degrees, while it carries the body 1.8 m up.
            Assert.InRange(Quaternion.Angle(h.animationContainer.localRotation, Quaternion.Euler(-40f, 0f, 0f)), 0f, 3f);
            Assert.Equal(1f, h.creatureAnimator.GetLayerWeight(1));
            Engine.Run(3f, 0.05f);
            Assert.True(Logged("Loot bug drops the cocoon at its nest."));
            Assert.InRange(Flat(Head, h.nestPosition), 0f, 3f);
            // After the drop the pitch is reset to exactly identity.
            Assert.Equal(Quaternion.identity, h.animationContainer.localRotation);
        }

        [Fact]
        public void LootBugBacksOffFromABrackenGoingForTheCocoon()
        {
            Plugin.DebugLogging.Value = true;
            Plugin.BrackenAmbush.Value = false;
            Hang(Round.Indoors);
            Plugin.BrackenStealDelaySeconds.Value = 30f;
            Round.SpawnBracken(Round.Indoors + new Vector3(0f, 0f, 8f));
            // The loot bug starts about 5.7 m from the body, (4, -4) in the ground plane.
            HoarderBugAI h = Round.SpawnLootBug(Round.Indoors + new Vector3(4f, 0f, -4f));
            Engine.Run(3f, 0.05f);
            Assert.True(Logged("Loot bug backs off: a Bracken is going for a cocoon nearby."));
            // After backing off it must be 10 to 30 m from the body.
            Assert.InRange(Flat(h.transform.position, Head), 10f, 30f);
        }

        [Fact]
        public void BrackenThatLosesItsChaseTargetStalksAgain()
        {
            FlowermanAI b = Round.SpawnBracken(Round.Indoors);
            Engine.Frame();
            // The Bracken is put in state 2 with a running evade timer. A switch to state 1 is
            // then expected to be turned back to state 0 with the timer cleared.
            b.SwitchToBehaviourState(2);
            b.evadeStealthTimer = 5f;
            Engine.Frame();
            b.SwitchToBehaviourState(1);
            Engine.Frame();
            Assert.Equal(0, b.currentBehaviourStateIndex);
            Assert.Equal(0f, b.evadeStealthTimer);
            Assert.True(Logged("Bracken lost its target but stays around, stalking again."));
            b.SwitchToBehaviourState(2);
            Engine.Frame();
            // While carrying a body, the same switch to state 1 must be kept as it is.
            b.carryingPlayerBody = true;
            b.SwitchToBehaviourState(1);
            Engine.Frame();
            Assert.Equal(1, b.currentBehaviourStateIndex);
        }

        [Theory]
        [InlineData(CauseOfDeath.Strangulation, false)]
        [InlineData(CauseOfDeath.Mauling, true)]
        public void OnlyABrackenKillSkipsTheBlackout(CauseOfDeath cause, bool blackout)
        {
            // A strangulation death must not start the game-over animation; a mauling must start
            // it.
            Victim.KillPlayer(Vector3.zero, true, cause);
            Assert.True(Victim.isPlayerDead);
            Assert.Equal(blackout, Round.Hud.gameOverAnimator.GetBool("gameOver"));
        }
    }
}
