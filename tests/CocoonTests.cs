/*
 * Tests the bite-to-cocoon sequence from start to finish. A touch sets venom instead of doing
 * damage, and the venom runs its timed effects. When the venom ends, the player is wrapped,
 * carried and hung, or spared when the spider cannot reach them or another monster holds them.
 * Each test sets plugin options, spawns a spider with SpiderAt, bites by calling
 * OnCollideWithPlayer directly, then advances time and checks the log, Cocoon's queries and the
 * player's fields. Setting VenomSeconds to 0 makes the bite wrap at once, which the wrap and hang
 * tests use to skip the venom stage.
 */
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class CocoonTests : RoundTest
    {
        PlayerControllerB Victim => Round.LocalPlayer;

        // A spider beside the local player, its hit timer run past the game's one second.
        SandSpiderAI SpiderAt(float metres)
        {
            // Spawns the spider `metres` along +x from Round.Indoors.
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(metres, 0f, 0f));
            // Runs time in 1.5 s blocks while Cocoon.IsImmune holds, so the loop ends only once
            // the victim can be bitten.
            do Engine.Run(1.5f, 0.05f); while (Cocoon.IsImmune(Victim));
            return spider;
        }

        /// <summary>
        /// Bites by calling the collision handler directly with the victim's collider, without
        /// waiting for the spider to walk into them.
        /// </summary>
        void Bite(SandSpiderAI spider) => spider.OnCollideWithPlayer(Victim.playerCollider);

        /// <summary>
        /// Writes a private instance field of SandSpiderAI by name through reflection. A misspelt
        /// name makes GetField return null, and the call then throws NullReferenceException.
        /// </summary>
        static void Set(SandSpiderAI s, string field, object value) =>
            typeof(SandSpiderAI).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(s, value);

        /// <summary>
        /// Reads a private field in the same way. The cast throws if the field is not a bool.
        /// </summary>
        static bool Get(SandSpiderAI s, string field) =>
            (bool)typeof(SandSpiderAI).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s);

        /// <summary>
        /// Looks up the victim's entry in Cocoon.ActiveStates by client id, afresh on each read.
        /// </summary>
        CocoonState State => Cocoon.ActiveStates[(int)Victim.playerClientId];

        [Fact]
        public void TouchBitesWithoutDamageAndTheSpiderWaitsOutItsCooldown()
        {
            // Uses a 5 s cooldown. The hit on player 1 at time 0 still blocks the bite at 2 s, and
            // the bite at 2 + 3.5 = 5.5 s goes through.
            Plugin.BiteCooldownSeconds.Value = 5f;
            Round.AddPlayer(1, Round.Indoors + new Vector3(0f, 0f, 4f));
            SandSpiderAI spider = SpiderAt(1f);
            // The spider bit player 1 on that player's game.
            spider.HitPlayerServerRpc(1);
            Engine.Run(2f, 0.05f);
            Bite(spider);
            Assert.False(Cocoon.IsVenomed(Victim));
            Engine.Run(3.5f, 0.05f);
            Bite(spider);
            Assert.True(Cocoon.IsVenomed(Victim));
            // The venomed victim keeps 100 health and stays alive.
            Assert.Equal(100, Victim.health);
            Assert.False(Victim.isPlayerDead);
            Assert.True(Logged("Spider hit intercepted: no damage"));
        }

        [Fact]
        public void VenomShowsStatusRedScreenHeartbeatAndSwayThenWraps()
        {
            // Uses 3 s of venom with the sway starting after 1 s. The checks at 2.6 s fall between
            // the start of the sway and the end of the venom, and at 3.2 s the victim must be
            // wrapped.
            Plugin.VenomSeconds.Value = 3f;
            Plugin.VenomSwayStartsAfter.Value = 1f;
            SandSpiderAI spider = SpiderAt(2f);
            // Records the yaw before the bite, to show that the sway turned the victim.
            float yaw = Victim.transform.eulerAngles.y;
            Bite(spider);
            Engine.Run(2.6f, 0.05f);
            Assert.Contains("VENOM DETECTED!\nMOTOR FUNCTION FAILING", Round.Hud.StatusEffectsShown);
            Assert.True(Victim.overridePoisonValue);
            // cadaverFilter must be above 0.4 during the venom and back to 0 once the victim is
            // wrapped.
            Assert.True(Round.Hud.cadaverFilter > 0.4f);
            Assert.Contains(Victim.statusEffectAudio.PlayedClips, c => c.name.StartsWith("Heartbeat"));
            Assert.NotEqual(yaw, Victim.transform.eulerAngles.y, 1);
            Assert.False(Cocoon.IsCocooned(Victim));
            Engine.Run(0.6f, 0.05f);
            Assert.True(Cocoon.IsCocooned(Victim));
            Assert.Equal(0f, Round.Hud.cadaverFilter);
        }

        [Fact]
        public void VenomEndsInACollapseAndRecoveryWhenTheRouteIsLongerThanTheReach()
        {
            // A spider 6 m away is beyond the 3 m reach, so when the 1 s of venom ends the victim
            // collapses into a cocoon that no spider holds.
            Plugin.VenomSeconds.Value = 1f;
            Plugin.VenomReachMeters.Value = 3f;
            SandSpiderAI spider = SpiderAt(6f);
            Bite(spider);
            Engine.Run(1.5f, 0.05f);
            Assert.True(Logged("the spider cannot walk to them"));
            Assert.True(Cocoon.IsCocooned(Victim));
            Assert.Null(HeldBody.GetValue(spider));
            // After 8 s more the collapse is over, and the freed victim is immune.
            Engine.Run(8f, 0.05f);
            Assert.False(Cocoon.IsCocooned(Victim));
            Assert.True(Cocoon.IsImmune(Victim));
        }

        [Fact]
        public void SpiderWithinHandoverRangeTakesTheVictimOfADeadSpider()
        {
            // Uses 2 s of venom. The first spider dies 0.5 s in, and the heir 3 m along z must
            // have taken over by the time the venom ends.
            Plugin.VenomSeconds.Value = 2f;
            SandSpiderAI spider = SpiderAt(1f);
            SandSpiderAI heir = Round.SpawnSpider(Round.Indoors + new Vector3(0f, 0f, 3f));
            Bite(spider);
            Engine.Run(0.5f, 0.05f);
            spider.KillEnemyOnOwnerClient();
            Engine.Run(2f, 0.05f);
            Assert.True(Logged("another spider is close by and takes over"));
            Assert.Same(heir, State.Spider);
            Assert.Same(Victim.deadBody, HeldBody.GetValue(heir));
        }

        [Fact]
        public void VictimWhoLeftTheSpidersSideOfTheFacilityIsNotWrapped()
        {
            Plugin.VenomSeconds.Value = 1f;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            // Moving outdoors puts the victim on the other side of the facility from the indoor
            // spider before the venom ends.
            Round.MovePlayer(Victim, Round.Outdoors);
            Engine.Run(1.5f, 0.05f);
            Assert.True(Logged("the spider cannot reach them (inside/outside the facility)"));
            Assert.Null(HeldBody.GetValue(spider));
        }

        [Fact]
        public void MonsterHoldingTheVictimWhenTheVenomEndsTakesPriorityOverTheWrap()
        {
            Plugin.VenomSeconds.Value = 1f;
            SandSpiderAI spider = SpiderAt(1f);
            FlowermanAI bracken = Round.SpawnBracken(Round.Indoors + new Vector3(-2f, 0f, 0f));
            Bite(spider);
            // Set after the bite, so the bracken holds the victim when the venom ends. Its hold
            // wins and no cocoon is made.
            bracken.inSpecialAnimationWithPlayer = Victim;
            Engine.Run(1.5f, 0.05f);
            Assert.True(Logged("Player 0 is already caught by a FlowermanAI"));
            Assert.False(Cocoon.IsCocooned(Victim));
        }

        [Fact]
        public void SpiderBacksOffFromAnArmedBittenPlayer()
        {
            Plugin.VenomSeconds.Value = 6f;
            // Makes the victim armed. Within 4 s the spider, which started 2 m away, must be more
            // than 8 m off.
            Round.GiveItem(Victim, "Shovel");
            SandSpiderAI spider = SpiderAt(2f);
            Bite(spider);
            Engine.Run(4f, 0.05f);
            Assert.True(Vector3.Distance(spider.transform.position, Victim.transform.position) > 8f);
        }

        [Fact]
        public void SpiderIsSlowedWhileItsVenomWorks()
        {
            Plugin.VenomSeconds.Value = 3f;
            // Applies a 40 % slow. The speed is read 1 s into the venom, then the option is set to
            // 0 and one frame gives the unslowed speed. The ratio of about 0.6 is allowed to range
            // from 0.55 to 0.65, which relies on the option being read again each frame.
            Plugin.VenomSpiderSlowPercent.Value = 40f;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            Engine.Run(1f, 0.05f);
            float slowed = spider.agent.speed;
            Plugin.VenomSpiderSlowPercent.Value = 0f;
            Engine.Frame(0.05f);
            Assert.InRange(slowed / spider.agent.speed, 0.55f, 0.65f);
        }

        [Fact]
        public void WrapHidesTheVictimDropsTheirItemsAndWrapsAStandInInTheSpidersMouth()
        {
            Plugin.VenomSeconds.Value = 0f;
            GrabbableObject item = Round.GiveItem(Victim, "Scrap");
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            Assert.True(Cocoon.IsCocooned(Victim));
            // One frame lets the wrap disable input and drop the held item.
            Engine.Frame();
            Assert.True(Victim.disableMoveInput && Victim.disableLookInput);
            Assert.False(item.isHeld);
            Assert.Null(Victim.currentlyHeldObjectServer);
            // Passing true includes inactive children, so no renderer anywhere on the player may
            // stay enabled.
            Assert.DoesNotContain(Victim.GetComponentsInChildren<Renderer>(true), r => r.enabled);
            DeadBodyInfo body = Victim.deadBody;
            Assert.Same(spider.mouthTarget, body.attachedTo);
            Assert.True(Logged("Spider wraps the victim at the catch."));
            // 2.5 s after the wrap, the body's skinned mesh must be the spider's web body mesh.
            Engine.Run(2.5f, 0.05f);
            Assert.Same(spider.playerBodyWebMesh, body.gameObject.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh);
        }

        [Fact]
        public void WrapAddsExtraRollsOnceTheAnimationStopsRolling()
        {
            Plugin.VenomSeconds.Value = 0f;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            Engine.Run(2f, 0.05f);
            Assert.True(Logged("extra rolls round"));
            Transform limb = Victim.deadBody.attachedLimb.transform;
            // The extra rolls leave the attached limb more than 30 degrees from the mouth target's
            // rotation.
            Assert.True(Quaternion.Angle(limb.rotation, spider.mouthTarget.rotation) > 30f);
        }

        [Fact]
        public void VictimWatchesTheCocoonAndOrbitsItWithTheMouse()
        {
            Plugin.VenomSeconds.Value = 0f;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            Engine.Run(1f, 0.05f);
            Camera cam = Round.RoundStart.spectateCamera;
            Assert.Same(cam, Round.RoundStart.activeCamera);
            Vector3 hip = Victim.deadBody.bodyParts[6].transform.position;
            Vector3 before = cam.transform.position - hip;
            // The spectate camera must orbit at 3.4 to 4 m from body part 6.
            Assert.InRange(before.magnitude, 3.4f, 4f);
            // The delta is divided by LookSensitivity so that, once scaled by it, it comes to 90
            // degrees; with a sensitivity of 0.5 the delta is 180. The horizontal angle moved must
            // be between 80 and 100 degrees.
            Mouse.current.delta.Set(new Vector2(90f / Plugin.LookSensitivity.Value, 0f));
            Engine.Run(1f, 0.05f);
            Vector3 after = cam.transform.position - Victim.deadBody.bodyParts[6].transform.position;
            // Height is zeroed so that changes in the camera's pitch don't count.
            before.y = 0f;
            after.y = 0f;
            Assert.InRange(Vector3.Angle(before, after), 80f, 100f);
        }

        [Fact]
        public void HungIndoorsAtTheSetHeightAndSuffocatesWhenTheHangTimeIsUp()
        {
            Plugin.VenomSeconds.Value = 0f;
            // Uses a 3 s hang at 1.6 m. 2.5 s after the hang starts the victim is alive, and after
            // 3.5 s they are dead of suffocation.
            Plugin.HangSeconds.Value = 3f;
            Plugin.HangHeightAboveGround.Value = 1.6f;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            Engine.Run(2.5f, 0.05f);
            // Starts the hang by calling the RPC directly, 2.5 s after the bite.
            spider.SpiderHangBodyServerRpc();
            Engine.Frame();
            Assert.Equal(1.6f, Victim.deadBody.attachedTo.position.y, 2);
            Assert.True(Logged("Player 0 hung up. Death in 3s."));
            Engine.Run(2.5f, 0.05f);
            Assert.False(Victim.isPlayerDead);
            Engine.Run(1f, 0.05f);
            Assert.True(Victim.isPlayerDead);
            Assert.Equal(CauseOfDeath.Suffocation, Victim.causeOfDeath);
        }

        [Fact]
        public void StalledSpiderWrapsOnceMoreThenHangsWhereItStands()
        {
            Plugin.VenomSeconds.Value = 0f;
            // With WrapOnCatch off the victim is not wrapped at the catch, so the stall brings the
            // wrap within 3 s and the hang within 4 s more.
            Plugin.WrapOnCatch.Value = false;
            Plugin.StuckSeconds.Value = 2f;
            Plugin.CarryTimeoutSeconds.Value = 0f;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            Engine.Run(3f, 0.05f);
            Assert.True(Logged("Spider wraps the victim because it stalled."));
            Assert.False(State.Hung);
            Engine.Run(4f, 0.05f);
            Assert.True(Logged("Spider stuck with player 0: hanging them where it stands."));
            Assert.True(State.Hung);
        }

        [Fact]
        public void SpiderThatKeepsWalkingIsMadeToHangAfterTheCarryTimeout()
        {
            Plugin.VenomSeconds.Value = 0f;
            // StuckSeconds 60 keeps the stall path from firing, and the far destination keeps the
            // spider walking. Only the 3 s carry timeout can then make it hang, within 3.5 s.
            Plugin.StuckSeconds.Value = 60f;
            Plugin.CarryTimeoutSeconds.Value = 3f;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            spider.SetDestinationToPosition(Round.Indoors + new Vector3(12f, 0f, 8f));
            Engine.Run(3.5f, 0.05f);
            Assert.True(Logged("Spider carrying too long with player 0"));
            Assert.True(State.Hung);
        }

        [Fact]
        public void DeathInTheCocoonLeavesAFreshCorpseWhereTheCocoonHung()
        {
            Plugin.VenomSeconds.Value = 0f;
            Plugin.HangSeconds.Value = 1f;
            // With DeadStayHanging off, the death replaces the hanging body with a fresh corpse.
            Plugin.DeadStayHanging.Value = false;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            Engine.Run(2.5f, 0.05f);
            spider.SpiderHangBodyServerRpc();
            Engine.Run(0.5f, 0.05f);
            // Records the body and the hip 0.5 s into the 1 s hang, before the death.
            DeadBodyInfo standIn = Victim.deadBody;
            Vector3 hip = standIn.bodyParts[5].transform.position;
            Engine.Run(1f, 0.05f);
            Assert.True(Victim.isPlayerDead);
            // Uses == rather than Assert.Null, because Unity's Object equality reports a destroyed
            // object as null while the reference itself stays set.
            Assert.True(standIn == null);
            Assert.True(Vector3.Distance(Victim.deadBody.bodyParts[5].transform.position, hip) < 1f);
            Assert.NotNull(Victim.deadBody.grabBodyObject);
        }

        [Fact]
        public void RefusedDeathFreesTheVictimFromTheCocoon()
        {
            Plugin.VenomSeconds.Value = 0f;
            Plugin.HangSeconds.Value = 1f;
            Plugin.DeadStayHanging.Value = false;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            Engine.Run(2.5f, 0.05f);
            spider.SpiderHangBodyServerRpc();
            // Death is refused after the hang starts. When the hang time ends, the victim is freed
            // and gets move input and the gameplay camera back.
            Round.RoundStart.allowLocalPlayerDeath = false;
            Engine.Run(1.5f, 0.05f);
            Assert.False(Victim.isPlayerDead);
            Assert.False(Cocoon.IsCocooned(Victim));
            Assert.False(Victim.disableMoveInput);
            Assert.Same(Victim.gameplayCamera, Round.RoundStart.activeCamera);
            Assert.True(Logged("Player 0 did not die"));
        }

        [Fact]
        public void WallSpotWithinTheReachToleranceCountsAsReached()
        {
            // With a 0.8 m tolerance, a wall spot 1 m above the mesh is not reached and one 0.5 m
            // above is reached.
            Plugin.WallReachMeters.Value = 0.8f;
            SandSpiderAI spider = SpiderAt(4f);
            // Sets the wall-climb flags by hand, so the next frame checks the distance to
            // wallPosition.
            spider.lookingForWallPosition = true;
            Set(spider, "gotWallPositionInLOS", true);
            Set(spider, "onWall", true);
            spider.wallPosition = spider.meshContainer.position + new Vector3(0f, 1f, 0f);
            Engine.Frame();
            Assert.False(Get(spider, "reachedWallPosition"));
            spider.wallPosition = spider.meshContainer.position + new Vector3(0f, 0.5f, 0f);
            Engine.Frame();
            Assert.True(Get(spider, "reachedWallPosition"));
        }

        [Fact]
        public void CarrierThatDiesLeavesTheCocoonToStruggleFrom()
        {
            Plugin.VenomSeconds.Value = 0f;
            SandSpiderAI spider = SpiderAt(1f);
            Bite(spider);
            Engine.Run(1f, 0.05f);
            // Kills the spider 1 s after the wrap, while it is still carrying. The cocoon is left
            // dropped with the victim still inside.
            spider.KillEnemyOnOwnerClient();
            Engine.Run(2f, 0.05f);
            Assert.True(Logged("The spider died: player 0 must struggle free."));
            Assert.True(State.Dropped);
            Assert.True(Cocoon.IsCocooned(Victim));
        }
    }
}
