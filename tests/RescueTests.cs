/*
 * Drives the cocoon rescue flow through a simulated round: a spider wraps the local player or
 * teammate 1, and each test then checks one outcome, such as hanging and the death timer, cutting
 * down, struggling free, emergency and safety releases, or what being wrapped changes for
 * monsters, hazards, voice and name tags. The helpers build on each other: WrapTeammate or WrapMe
 * sets up a wrap, HangTeammate adds the hang, and Bite waits out immunity before biting. Time
 * passes only through Engine.Run and Engine.Frame, so each assertion depends on the simulated
 * seconds since the step before it. Teammate traffic comes in through FromTeammate and outgoing
 * traffic is read from the Outbox.
 */
using System.Reflection;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class RescueTests : RoundTest
    {
        /// <summary>
        /// The local player, whom the log lines these tests check call player 0.
        /// </summary>
        private PlayerControllerB Me => Round.LocalPlayer;

        /// <summary>
        /// Wraps teammate 1 with VenomSeconds at zero. The spider spawns 1 m beyond the teammate
        /// and gets 1 s to settle, and 3 s after the hit lets the wrap finish before callers
        /// assert.
        /// </summary>
        private PlayerControllerB WrapTeammate(out SandSpiderAI spider)
        {
            Plugin.VenomSeconds.Value = 0f;
            PlayerControllerB mate = Round.AddPlayer(1, Round.Indoors + new Vector3(2f, 0f, 0f));
            spider = Round.SpawnSpider(Round.Indoors + new Vector3(3f, 0f, 0f));
            Engine.Run(1f, 0.05f);
            // The hit is requested for player id 1, the teammate just added.
            spider.HitPlayerServerRpc(1);
            Engine.Run(3f, 0.05f);
            return mate;
        }

        /// <summary>
        /// Adds the hang to a wrapped teammate; the 0.5 s run lets the body attach before callers
        /// read the prompt or the cocoon.
        /// </summary>
        private PlayerControllerB HangTeammate(out SandSpiderAI spider)
        {
            PlayerControllerB mate = WrapTeammate(out spider);
            spider.SpiderHangBodyServerRpc();
            Engine.Run(0.5f, 0.05f);
            return mate;
        }

        /// <summary>
        /// Same setup as WrapTeammate but for the local player, 1 m from the spider, biting through
        /// Bite so any leftover immunity is waited out first.
        /// </summary>
        private SandSpiderAI WrapMe()
        {
            Plugin.VenomSeconds.Value = 0f;
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(1f, 0f, 0f));
            Engine.Run(1f, 0.05f);
            Bite(spider);
            Engine.Run(3f, 0.05f);
            return spider;
        }

        /// <summary>
        /// Polls in 0.5 s steps while the local player is still immune, then hands the spider the
        /// player's collider as if they had walked into it.
        /// </summary>
        private void Bite(SandSpiderAI spider)
        {
            while (Cocoon.IsImmune(Me)) Engine.Run(0.5f, 0.05f);
            spider.OnCollideWithPlayer(Me.playerCollider);
        }

        /// <summary>
        /// Holds E for the given simulated seconds, sampled every 0.05 s, then lets go.
        /// </summary>
        private static void Hold(float seconds)
        {
            Keyboard.current.Press(Key.E);
            Engine.Run(seconds, 0.05f);
            Keyboard.current.Release(Key.E);
        }

        /// <summary>
        /// Calls a named instance method, public or not, with the collider as its only argument;
        /// used to fire Unity trigger callbacks directly on hazards.
        /// </summary>
        private static void Send(object target, string message, Collider other)
        {
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, new object[] { other });
        }

        /// <summary>
        /// Delivers a custom message to this client as though client 1 had sent it, with the given
        /// bytes as the payload.
        /// </summary>
        private void FromTeammate(string name, params byte[] data) => Round.Net.CustomMessagingManager.Receive(name, 1, data);

        [Fact]
        public void DeadCocoonHangsUntilATeammateCutsItOpen()
        {
            // A 2 s hang time runs out well inside the 8 s run below.
            Plugin.HangSeconds.Value = 2f;
            // Teammate 1 exists so the dormant notice has someone to be sent to.
            Round.AddPlayer(1, Round.Indoors + new Vector3(2f, 0f, 0f));
            SandSpiderAI spider = WrapMe();
            // Kept before hanging so the same body object can be checked after the release.
            DeadBodyInfo cocoon = Me.deadBody;
            spider.SpiderHangBodyServerRpc();
            Engine.Run(8f, 0.05f);
            Assert.True(Me.isPlayerDead);
            Assert.True(Cocoon.Dormants.ContainsKey(0));
            // The notice goes to client 1, and its first byte names the hung player, 0.
            Assert.Contains(Round.Net.CustomMessagingManager.Outbox, m => m.Name == "HungToDry.Dormant" && m.IsFor(1) && m.Data[0] == 0);
            Assert.NotNull(cocoon.attachedTo);
            Assert.True(Logged("Player 0's time ran out: they die and the cocoon stays hanging until it is cut open."));

            // The first payload byte names the cocoon to cut, player 0's.
            FromTeammate("SpiderCocoon.RequestRelease", 0, 1);
            Engine.Run(7f, 0.05f);
            Assert.True(Logged("Player 0's cocoon was cut open: the body is freed."));
            Assert.False(Cocoon.Dormants.ContainsKey(0) || Cocoon.ActiveStates.ContainsKey(0));
            // Unity's overloaded != treats a destroyed object as null, so this shows the body was
            // freed rather than destroyed.
            Assert.True(cocoon != null);
            Assert.Null(cocoon.attachedTo);
            // The body still has a grab point after it is freed.
            Assert.NotNull(cocoon.grabBodyObject);
        }

        [Fact]
        public void DeathTimerCountsDownAndTurnsRedFromFifteenSeconds()
        {
            // At 20 s left the label is still green; 5 s later it reads 0:15 and has turned red.
            Plugin.HangSeconds.Value = 20f;
            SandSpiderAI spider = WrapMe();
            spider.SpiderHangBodyServerRpc();
            Engine.Run(0.5f, 0.05f);
            // FindLast takes the most recent draw of the timer label.
            GuiDraw timer = Engine.Drawn.FindLast(d => d.Text != null && d.Text.StartsWith("Time left: "));
            // Half a second into the hang, the label still shows the full 0:20.
            Assert.Equal("Time left: 0:20", timer.Text);
            Assert.True(timer.Color.g > 0.5f);
            Engine.Run(5f, 0.05f);
            timer = Engine.Drawn.FindLast(d => d.Text != null && d.Text.StartsWith("Time left: "));
            Assert.Equal("Time left: 0:15", timer.Text);
            Assert.True(timer.Color.r > 0.9f && timer.Color.g < 0.3f);
            // Turning the option off hides the timer from the very next frame.
            Plugin.ShowDeathTimer.Value = false;
            Engine.Frame();
            Assert.DoesNotContain(Engine.Drawn, d => d.Text != null && d.Text.StartsWith("Time left: "));
        }

        [Fact]
        public void TeammateHoldingTheCutKeyFreesAHungCocoonAndLettingGoRestarts()
        {
            PlayerControllerB mate = HangTeammate(out SandSpiderAI spider);
            // One frame lets the cursor tip pick up the hung cocoon in front of the player.
            Engine.Frame();
            Assert.StartsWith("[Hold E] Cut them down (0:4", Me.cursorTip.text);
            // A 2.5 s hold that stops short of finishing the cut.
            Hold(2.5f);
            Engine.Frame();
            Keyboard.current.Press(Key.E);
            Engine.Run(3f, 0.05f);
            Assert.True(Cocoon.IsCocooned(mate));
            // Only the second hold counts: 3 s of a 4 s cut is 75%. Had the first 2.5 s been kept,
            // the cocoon would already be open.
            Assert.StartsWith("Cutting them down... 75%", Me.cursorTip.text);
            // 1.2 s more takes the hold to 4.2 s, past the 4 s cut.
            Engine.Run(1.2f, 0.05f);
            Assert.False(Cocoon.IsCocooned(mate));
            Assert.True(Logged("Player 1 was cut down."));
            // The release goes to client 1 with the freed player's id, 1, as its first byte.
            Assert.Contains(Round.Net.CustomMessagingManager.Outbox, m => m.Name == "SpiderCocoon.Release" && m.IsFor(1) && m.Data[0] == 1);
            // No body is left behind for the freed teammate.
            Assert.Null(mate.deadBody);
        }

        [Fact]
        public void VenomSlowsTheCutAndAKnifeSpeedsItUp()
        {
            // With a 1 s base cut, the teammate is still wrapped after 1.2 s and free by 1.6 s. So
            // venom and the knife together leave the cut somewhat slower than the base.
            Plugin.CutDownSeconds.Value = 1f;
            PlayerControllerB mate = HangTeammate(out SandSpiderAI spider);
            // Venom is switched on only after the teammate hangs, so it reaches just the local
            // cutter.
            Plugin.VenomSeconds.Value = 30f;
            // A second spider on the other side bites the local player, who then cuts while
            // envenomed and holding a knife.
            SandSpiderAI biter = Round.SpawnSpider(Round.Indoors + new Vector3(-1f, 0f, 0f));
            Engine.Run(1.2f, 0.05f);
            Bite(biter);
            Round.GiveItem(Me, "Knife");
            Keyboard.current.Press(Key.E);
            Engine.Run(1.2f, 0.05f);
            Assert.True(Cocoon.IsCocooned(mate));
            Assert.Contains("(venom slows you) (knife)", Me.cursorTip.text);
            Engine.Run(0.4f, 0.05f);
            Assert.False(Cocoon.IsCocooned(mate));
        }

        [Fact]
        public void FreedTeammateIsUntargetableUntilTheyAttack()
        {
            // A 1 s hold is twice the 0.5 s cut, so the teammate is free well before the checks.
            Plugin.CutDownSeconds.Value = 0.5f;
            PlayerControllerB mate = HangTeammate(out SandSpiderAI spider);
            // The centipede is only there to be hit by the freed teammate.
            CentipedeAI flea = Round.SpawnCentipede(Round.Indoors + new Vector3(0f, 0f, 6f));
            Hold(1f);
            Engine.Run(2f, 0.05f);
            Assert.False(Cocoon.IsCocooned(mate));
            Assert.False(spider.PlayerIsTargetable(mate));
            // A hit on the centipede credited to player 1 ends their immunity at once, with no
            // frame in between.
            flea.HitEnemyClientRpc(1, 1, false);
            Assert.True(spider.PlayerIsTargetable(mate));
            Assert.True(Logged("Player 1 attacked a monster while immune: immunity ended."));
        }

        [Fact]
        public void HitSpiderDropsTheCocoonChasesTheAttackerAndComesBackForIt()
        {
            // The spider gives up the chase after 2 s, leaving the rest of the 6 s run to walk
            // back and collect the cocoon.
            Plugin.DropChaseSeconds.Value = 2f;
            PlayerControllerB mate = WrapTeammate(out SandSpiderAI spider);
            // The local player hits the spider while it holds the wrapped teammate.
            spider.HitEnemyOnLocalClient(1, Vector3.zero, Me);
            Engine.Frame();
            Assert.Null(mate.deadBody.attachedTo);
            Assert.Same(Me, spider.targetPlayer);
            Assert.Equal(2, spider.currentBehaviourStateIndex);
            Engine.Run(6f, 0.05f);
            Assert.True(Logged("Spider goes back for player 1's cocoon."));
            // The cocoon is picked up as it is; the teammate is not wrapped a second time.
            Assert.True(Logged("Spider picks the wrapped cocoon back up (no second wrap)."));
            Assert.NotNull(mate.deadBody.attachedTo);
        }

        [Fact]
        public void DroppedVictimMashesTheStruggleKeyFree()
        {
            // Five counted presses free the victim, and a 60 s chase keeps the spider from coming
            // back during the test.
            Plugin.StrugglePresses.Value = 5;
            Plugin.DropChaseSeconds.Value = 60f;
            Round.AddPlayer(1, Round.Indoors + new Vector3(3f, 0f, 0f));
            SandSpiderAI spider = WrapMe();
            // Teammate 1 hits the spider so it drops the local player's cocoon.
            spider.HitEnemyClientRpc(1, 1, false);
            Engine.Frame();
            for (int i = 0; i < 4; i++) Tap(Key.E);
            Assert.Contains(Engine.Drawn, d => d.Text == "STRUGGLE! Mash [E]");
            // The progress bar's width is checked against 78% of a bar 30% of the screen wide,
            // within 1% of the screen width.
            Assert.Contains(Engine.Drawn, d => d.Kind == "DrawTexture" && Mathf.Abs(d.Rect.width - Screen.width * 0.3f * 0.78f) < Screen.width * 0.01f);
            // The 2 s pause lets progress drain. After it, presses typed into chat are ignored and
            // one real press does not free the player, though 4 + 1 would reach 5 without the
            // drain, so two more presses are needed.
            Engine.Run(2f, 0.05f);
            Me.isTypingChat = true;
            for (int i = 0; i < 3; i++) Tap(Key.E);
            Me.isTypingChat = false;
            Tap(Key.E);
            Assert.True(Cocoon.IsCocooned(Me));
            Tap(Key.E);
            Tap(Key.E);
            Assert.False(Cocoon.IsCocooned(Me));
            Assert.True(Logged("Player 0 struggled free of the cocoon."));
        }

        [Fact]
        public void F9ReleasesOnlyWithEmergencyReleaseOn()
        {
            WrapMe();
            // With the option off, F9 does nothing; the same key works once the option is on.
            Plugin.EmergencyReleaseKey.Value = false;
            Tap(Key.F9);
            Assert.True(Cocoon.IsCocooned(Me));
            Plugin.EmergencyReleaseKey.Value = true;
            Tap(Key.F9);
            Assert.False(Cocoon.IsCocooned(Me));
            Assert.True(Logged("Emergency release (F9) for player 0."));
        }

        [Fact]
        public void VictimNeverHungIsReleasedAfterVictimHoldSeconds()
        {
            // The bite is about 3 s old when WrapMe returns. That makes it 5.5 s old at the first
            // check, under 6, and 6.5 s at the second, past it.
            Plugin.HoldSeconds.Value = 6f;
            WrapMe();
            Engine.Run(2.5f, 0.05f);
            Assert.True(Cocoon.IsCocooned(Me));
            Engine.Run(1f, 0.05f);
            Assert.False(Cocoon.IsCocooned(Me));
            Assert.True(Logged("Player 0 was never hung up: safety release."));
        }

        [Fact]
        public void SafetyReleaseWaitsWhileADroppedCocoonIsFresh()
        {
            Plugin.HoldSeconds.Value = 6f;
            // A long chase keeps the dropped cocoon lying where it fell.
            Plugin.DropChaseSeconds.Value = 60f;
            Round.AddPlayer(1, Round.Indoors + new Vector3(3f, 0f, 0f));
            SandSpiderAI spider = WrapMe();
            // Dropped by a hit from player 1, the cocoon counts as fresh and holds back the 6 s
            // safety release.
            spider.HitEnemyClientRpc(1, 1, false);
            // About 13 s after the bite, well past 6 s, the player is still wrapped; by about 48 s
            // they are released.
            Engine.Run(10f, 0.1f);
            Assert.True(Cocoon.IsCocooned(Me));
            Engine.Run(35f, 0.25f);
            Assert.False(Cocoon.IsCocooned(Me));
            Assert.True(Logged("Player 0 was never hung up: safety release."));
        }

        [Fact]
        public void MonstersLoseAWrappedPlayer()
        {
            WrapMe();
            // A centipede 4 m away with full 360 degree sight still cannot find the wrapped
            // player.
            CentipedeAI flea = Round.SpawnCentipede(Round.Indoors + new Vector3(0f, 0f, 4f));
            Engine.Frame();
            Assert.Null(flea.GetClosestPlayer());
            Assert.Null(flea.CheckLineOfSightForPlayer(360f, 60));
            Assert.Null(flea.CheckLineOfSightForClosestPlayer(360f, 60));
            Assert.False(flea.PlayerIsTargetable(Me));
            // A target set by hand is dropped on the next frame.
            flea.targetPlayer = Me;
            Engine.Frame();
            Assert.Null(flea.targetPlayer);
            // The private triggeredFall flag, read by reflection, is set after that frame.
            Assert.True((bool)typeof(CentipedeAI).GetField("triggeredFall", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(flea));
        }

        [Fact]
        public void WrappedTeammateOutdoorsShowsNoNameTagAndDoesNotSink()
        {
            // Same as WrapTeammate but outdoors, checked after a single frame.
            Plugin.VenomSeconds.Value = 0f;
            PlayerControllerB mate = Round.AddPlayer(1, Round.Outdoors);
            SandSpiderAI spider = Round.SpawnSpider(Round.Outdoors + new Vector3(1f, 0f, 0f));
            Engine.Run(1f, 0.05f);
            // Before the wrap, the teammate could sink in quicksand.
            Assert.True(mate.CheckConditionsForSinkingInQuicksand());
            // The name tag is shown by hand so that hiding it can be seen.
            mate.usernameCanvas.gameObject.SetActive(true);
            spider.HitPlayerServerRpc(1);
            Engine.Frame();
            Assert.False(mate.CheckConditionsForSinkingInQuicksand());
            Assert.False(mate.usernameCanvas.gameObject.activeSelf);
        }

        [Fact]
        public void HazardsIgnoreAWrappedPlayer()
        {
            WrapMe();
            // A turret in front, and a mine, spike trap and web right where the player stands.
            Turret turret = Round.PlaceHazard<Turret>(Round.Indoors + new Vector3(0f, 0f, 5f));
            Landmine mine = Round.PlaceHazard<Landmine>(Me.transform.position);
            SpikeRoofTrap spikes = Round.PlaceHazard<SpikeRoofTrap>(Me.transform.position);
            SandSpiderWebTrap web = Round.PlaceHazard<SandSpiderWebTrap>(Me.transform.position);
            Assert.Null(turret.CheckForPlayersInLineOfSight(2f, false));
            // Private turret state is set and its aim step invoked by reflection, as though the
            // turret had picked this player.
            typeof(Turret).GetField("targetPlayerWithRotation", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(turret, Me);
            typeof(Turret).GetMethod("TurnTowardsTargetIfHasLOS", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(turret, null);
            Assert.False(turret.hasLineOfSight);
            // Trigger callbacks are fired directly, the way the physics engine would on contact.
            Send(mine, "OnTriggerEnter", Me.playerCollider);
            Send(mine, "OnTriggerExit", Me.playerCollider);
            Send(spikes, "OnTriggerStay", Me.playerCollider);
            Send(web, "OnTriggerStay", Me.playerCollider);
            // Direct damage and a kill are also ignored: health stays 100 and the player lives.
            Me.DamagePlayer(100, true, true, CauseOfDeath.Gunshots);
            Me.KillPlayer(Vector3.zero, true, CauseOfDeath.Kicking);
            Me.ShowNameBillboard();
            Engine.Frame();
            Assert.False(mine.hasExploded);
            Assert.False(Me.isPlayerDead);
            Assert.Equal(100, Me.health);
            Assert.Equal(0, Me.isMovementHindered);
            // The billboard call leaves its timestamp at -1.
            Assert.Equal(-1f, Me.nameBillboardShownAt);
        }

        [Fact]
        public void WrappedTeammatesVoiceIsMuffledThenRestored()
        {
            PlayerControllerB mate = WrapTeammate(out SandSpiderAI spider);
            // Both components are looked up on the teammate's voice source.
            AudioLowPassFilter lowPass = mate.currentVoiceChatAudioSource.GetComponent<AudioLowPassFilter>();
            OccludeAudio occlude = mate.currentVoiceChatAudioSource.GetComponent<OccludeAudio>();
            Assert.Equal(Plugin.MuffleResonance.Value, lowPass.lowpassResonanceQ);
            Assert.True(occlude.overridingLowPass && mate.voiceMuffledByEnemy);
            Assert.Equal(Plugin.MuffleCutoff.Value, occlude.lowPassOverride);
            // The first payload byte names the teammate, player 1, as the cocoon to release.
            FromTeammate("SpiderCocoon.RequestRelease", 1, 0);
            Engine.Run(0.5f, 0.05f);
            // After the release, the filter is back at resonance 1 with a 20000 Hz override, and
            // the muffle flags are cleared.
            Assert.Equal(1f, lowPass.lowpassResonanceQ);
            Assert.Equal(20000f, occlude.lowPassOverride);
            Assert.False(occlude.overridingLowPass || mate.voiceMuffledByEnemy);
        }

        [Fact]
        public void RopeEndFollowsTheSpiderOwnersHangPosition()
        {
            // The spider is owned by client 1, so the rope end follows that owner's reports.
            SandSpiderAI spider = MateInTheMouthOfTheirSpider(out PlayerControllerB mate);
            spider.SpiderHangBodyServerRpc();
            Transform end = mate.deadBody.attachedTo;
            // The target is sqrt(0.6² + 0.3²) ≈ 0.67 m from the rope end, the distance the log
            // line reports.
            Vector3 there = end.position + new Vector3(0.6f, 0f, 0.3f);
            // The message holds the spider's network object id, the held player's id, then three
            // position floats: 24 bytes, which fit the 48-byte buffer.
            using (FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp))
            {
                w.WriteValueSafe(spider.NetworkObject.NetworkObjectId);
                w.WriteValueSafe(1);
                w.WriteValueSafe(there.x);
                w.WriteValueSafe(there.y);
                w.WriteValueSafe(there.z);
                FromTeammate(HangSync.Name, w.ToArray());
            }
            // Handed on to client 2 as well.
            Assert.Contains(Round.Net.CustomMessagingManager.Outbox, m => m.Name == HangSync.Name && m.IsFor(2));
            // Within 1 s the rope end reaches the reported spot to within 1 cm.
            Engine.Run(1f, 0.05f);
            Assert.True(Vector3.Distance(end.position, there) < 0.01f);
            Assert.True(Logged("Hang position sync: holding the rope end at the spider owner's position (was 0.67 m away"));
        }

        // Player 1 is bitten and held by the spider that client 1 owns; client 2 is in the lobby too.
        private SandSpiderAI MateInTheMouthOfTheirSpider(out PlayerControllerB mate)
        {
            Plugin.VenomSeconds.Value = 0f;
            mate = Round.AddPlayer(1, Round.Indoors + new Vector3(2f, 0f, 0f));
            Round.AddPlayer(2, Round.Indoors + new Vector3(-2f, 0f, 0f));
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(3f, 0f, 0f));
            // Ownership moves to client 1 before the bite, so the host is not the spider's owner.
            spider.NetworkObject.ChangeOwnership(1);
            Engine.Run(1f, 0.05f);
            spider.HitPlayerServerRpc(1);
            // The spider is told to grab the bitten player's body.
            spider.GrabBodyServerRpc(1);
            Engine.Run(1f, 0.05f);
            return spider;
        }

        [Fact]
        public void ClientOwnerSendsTheHangPositionToTheHost()
        {
            SandSpiderAI spider = MateInTheMouthOfTheirSpider(out _);
            // OnClient runs the block as client 1, the spider's owner.
            OnClient(spider.NetworkObject, () =>
            {
                spider.HangBodyFromCeiling();
                Engine.Run(0.5f, 0.05f);
                // TakeOutbox drains the sent messages; the latest hang sync must be addressed to
                // the server alone.
                OutboxMessage sent = Round.Net.CustomMessagingManager.TakeOutbox().FindLast(m => m.Name == HangSync.Name);
                Assert.Equal(new[] { NetworkManager.ServerClientId }, sent.Targets);
            }, 1);
        }

        [Fact]
        public void HiddenVictimIsKeptUnderTheirCocoon()
        {
            SandSpiderAI spider = WrapMe();
            // A spot by a wall that the spider is walked to before it hangs the body.
            Vector3 wall = new Vector3(-36f, 0f, 8f);
            spider.SetDestinationToPosition(wall);
            Engine.Run(4f, 0.05f);
            spider.SpiderHangBodyServerRpc();
            Engine.Run(1f, 0.05f);
            Vector3 at = Me.transform.position;
            // Only the horizontal distance counts: the hidden player stays within 1.5 m of the
            // wall spot where the cocoon hangs.
            Assert.True(new Vector2(at.x - wall.x, at.z - wall.z).magnitude < 1.5f);
        }

        [Fact]
        public void VictimConsumedByAnotherMonsterLeavesNoCocoon()
        {
            SandSpiderAI spider = WrapMe();
            DeadBodyInfo cocoon = Me.deadBody;
            spider.SpiderHangBodyServerRpc();
            Engine.Run(0.5f, 0.05f);
            // A kill that spawns no body, made while the cocoon hangs.
            Me.KillPlayer(Vector3.zero, false, CauseOfDeath.Unknown);
            Engine.Run(7f, 0.05f);
            Assert.True(Logged("Player 0 was consumed (Unknown): the hanging body is removed, no corpse is left."));
            // Unity's overloaded == reports the destroyed body as null, so no corpse remains.
            Assert.True(cocoon == null);
            Assert.False(Cocoon.IsCocooned(Me));
        }

        [Fact]
        public void SlowDownLeftAfterReleaseIsClearedAfterFiveSeconds()
        {
            // F9 gives a quick release, so the test starts from an unwrapped player.
            Plugin.EmergencyReleaseKey.Value = true;
            WrapMe();
            Tap(Key.F9);
            // A slow-down left over after the release, set by hand.
            Me.isMovementHindered = 1;
            Me.hinderedMultiplier = 2.5f;
            Engine.Run(4f, 0.05f);
            // Still slowed at 4 s and cleared by 6.5 s, matching the five seconds in the test
            // name.
            Assert.Equal(1, Me.isMovementHindered);
            Engine.Run(2.5f, 0.05f);
            Assert.Equal(0, Me.isMovementHindered);
            Assert.Equal(1f, Me.hinderedMultiplier);
            // The log shows the multiplier with two decimals, 2.5 as x2.50.
            Assert.True(Logged("Walking speed was stuck slow (hindered=1, x2.50); put back to normal."));
        }

        [Fact]
        public void RedScreenLeftByACollapseCutShortIsSwitchedOff()
        {
            // A 2 s venom delay, so the red screen is on when the spider is killed partway through
            // it.
            Plugin.VenomSeconds.Value = 2f;
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(1f, 0f, 0f));
            Engine.Run(1f, 0.05f);
            Bite(spider);
            Engine.Run(1f, 0.05f);
            spider.KillEnemyOnOwnerClient();
            Engine.Run(2f, 0.05f);
            // Death by blast, with a body, 3 s after the bite.
            Me.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast);
            Engine.Run(1f, 0.05f);
            // The red screen is still on 1 s after death and switched off within 2 s more.
            Assert.True(Me.overridePoisonValue);
            Engine.Run(2f, 0.05f);
            Assert.False(Me.overridePoisonValue);
            Assert.True(Logged("The venom's red screen was still on with no venom or cocoon: switched it off."));
        }
    }
}
