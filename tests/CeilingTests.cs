/*
 * Checks the ceiling, tree and stalking behaviours of the spider in a round. Each test sets plugin
 * options, spawns a spider through Round, advances time with Engine.Run, Engine.Frame or RunUntil,
 * and then checks log lines, the spider's behaviour state and positions. The private helpers build
 * on each other: Stalker leads into WebShot. Each helper asserts its own set-up log line before it
 * returns, so a set-up that goes wrong fails in the helper rather than later in the test. Players
 * are moved with Round.MovePlayer and turned with Face to set off each reaction.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class CeilingTests : RoundTest
    {
        private PlayerControllerB Player => Round.LocalPlayer;

        // Turns the player so that their view is `degrees` away from the point.
        private static void Face(PlayerControllerB p, Vector3 point, float degrees = 0f)
        {
            Vector3 d = point - p.transform.position;
            // Atan2(d.x, d.z) gives the yaw that looks along +z when the point lies straight
            // ahead. For a point 10 m along -x it gives -90°, and adding 180 gives 90°, which
            // looks straight away from it. Height is ignored and pitch is set to zero.
            p.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + degrees, 0f);
        }

        // An indoor ceiling spider with the (non-targetable) player outdoors, up and waiting.
        private SandSpiderAI WaitingOnTheCeiling()
        {
            // Stalking is turned off and the ceiling chance is set to 100, so the spider takes the
            // ceiling route. The 25 s limit covers the walk and the climb.
            Plugin.IndoorStalkChance.Value = 0f;
            Plugin.CeilingChance.Value = 100f;
            Round.MovePlayer(Player, Round.Outdoors);
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors);
            Assert.True(RunUntil(() => Logged("Ceiling spider: in place, waiting"), 25f));
            return spider;
        }

        // An indoor stalker 10 m from the player, who looks away; the stalk has begun.
        private SandSpiderAI Stalker(float facing = 180f)
        {
            Plugin.IndoorStalkChance.Value = 100f;
            Plugin.TreeStalk.Value = true;
            Vector3 at = Round.Indoors + new Vector3(-10f, 0f, 0f);
            // The player is turned before the spawn, so from the first check on they look `facing`
            // degrees away from the spawn point. The default of 180 turns their back to it.
            Face(Player, at, facing);
            SandSpiderAI spider = Round.SpawnSpider(at);
            Assert.True(RunUntil(() => Logged("Roaming spider: starts stalking player 0"), 25f));
            return spider;
        }

        // The stalked player gets away: the spider shoots its web.
        private SandSpiderAI WebShot()
        {
            SandSpiderAI spider = Stalker();
            // Waits until the spider has closed to under 6.8 m along x, then moves the player 2.8
            // m further along +x. Just after the check passes, the gap grows from about 6.8 m to
            // about 9.6 m, and the web must follow within a second.
            Assert.True(RunUntil(() => Round.Indoors.x - spider.transform.position.x < 6.8f, 3f));
            Round.MovePlayer(Player, Round.Indoors + new Vector3(2.8f, 0f, 0f));
            Assert.True(RunUntil(() => Logged("Spider web: shoots a web line at player 0"), 1f));
            return spider;
        }

        private void TreeSpiders(bool stalk)
        {
            // Trapdoors are turned off and the tree chance is set to 100, so an outdoor spider
            // goes for a tree. The tests pass stalk to choose between the drop scenario and the
            // come-down-to-stalk scenario.
            Plugin.TrapdoorEnabled.Value = false;
            Plugin.TreeEnabled.Value = true;
            Plugin.TreeChance.Value = 100f;
            Plugin.StalkDirectChance.Value = 0f;
            Plugin.TreeStalk.Value = stalk;
            Plugin.CeilingChance.Value = 100f;
        }

        // ---- ceiling spiders --------------------------------------------------------------------

        [Fact]
        public void CeilingSpiderClimbsWaitsCloakedAndDropsOnAPlayerBeneath()
        {
            // With waiting opacity at 20 %, the check below expects the opacity under 0.5 once the
            // spider is in place.
            Plugin.WaitingOpacityPercent.Value = 20f;
            SandSpiderAI spider = WaitingOnTheCeiling();
            Assert.True(Logged("Ceiling spider: heading to a spot"));
            // The mesh is raised, not the transform. The accepted height range on the ceiling is
            // 2.5 to 5 m.
            Assert.InRange(spider.meshContainer.position.y, 2.5f, 5f);
            Assert.True(Ceiling.Get(spider, false).Opacity < 0.5f);

            Vector3 below = spider.transform.position;
            // A player 3.5 m to the side must leave the spider in state 0 for a whole second,
            // while one 1 m away is dropped on within 2 s. The drop range lies between the two.
            Round.MovePlayer(Player, below + new Vector3(3.5f, 0f, 0f));
            Engine.Run(1f, 0.05f);
            Assert.Equal(0, spider.currentBehaviourStateIndex);
            Round.MovePlayer(Player, below + new Vector3(1f, 0f, 0f));
            Assert.True(RunUntil(() => spider.currentBehaviourStateIndex == 2, 2f));
            Assert.True(Logged("Ceiling spider: drops on player 0"));
            Assert.Same(Player, spider.targetPlayer);
        }

        [Fact]
        public void CeilingSpiderComesDownWhenNobodyCameInCeilingRelocateSeconds()
        {
            Plugin.CeilingRelocateSeconds.Value = 15f;
            SandSpiderAI spider = WaitingOnTheCeiling();
            // 14.5 s is just short of the 15 s setting, so nothing may be logged yet. The next
            // RunUntil gives it one more second.
            Engine.Run(14.5f, 0.1f);
            Assert.False(Logged("nobody came"));
            Assert.True(RunUntil(() => Logged("Ceiling spider: nobody came; coming down"), 1f));
            // Coming down means the mesh returns to floor level, under 0.1 m.
            Assert.True(RunUntil(() => spider.meshContainer.position.y < 0.1f, 3f));
        }

        [Fact]
        public void CeilingChanceZeroBehavesAsNormal()
        {
            // Stalking is off as well, so neither extra behaviour can start during the 15 s that
            // are watched.
            Plugin.IndoorStalkChance.Value = 0f;
            Plugin.CeilingChance.Value = 0f;
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(-5f, 0f, 0f));
            Engine.Run(15f, 0.1f);
            Assert.False(Logged("Ceiling spider"));
            Assert.True(spider.meshContainer.position.y < 0.1f);
        }

        // ---- stalkers ---------------------------------------------------------------------------

        [Fact]
        public void StalkerStepsQuietlyFreezesWhileWatchedAndChargesUnseen()
        {
            SandSpiderAI spider = Stalker();
            // Checks the quiet footsteps at 0.05 volume, to three decimal places.
            Assert.Equal(0.05f, spider.footstepAudio.volume, 3);
            Face(Player, spider.transform.position);
            // 0.3 s lets the spider react to the gaze before its position is recorded. Over the
            // following second it must hold speed 0 and move less than 5 cm.
            Engine.Run(0.3f, 0.05f);
            Vector3 held = spider.transform.position;
            Engine.Run(1f, 0.05f);
            Assert.Equal(0f, spider.agent.speed);
            Assert.True(Vector3.Distance(held, spider.transform.position) < 0.05f);

            // Turning away releases it, and the charge ends in state 2 with this player as the
            // target.
            Face(Player, spider.transform.position, 180f);
            Assert.True(RunUntil(() => spider.currentBehaviourStateIndex == 2, 5f));
            Assert.True(Logged("Stalking spider: charges player 0"));
            Assert.Same(Player, spider.targetPlayer);
        }

        [Fact]
        public void CloakFadesAsAPlayerLooksOrTurnsTowardsIt()
        {
            SandSpiderAI spider = Stalker(110f);
            Ceiling.CS cs = Ceiling.Get(spider, false);
            // At 110 degrees off, the opacity stays at 1.
            Engine.Run(0.5f, 0.05f);
            Assert.Equal(1f, cs.Opacity, 2);
            // Turning towards it fast, still 100 degrees away.
            Face(Player, spider.transform.position, 100f);
            // A single frame is enough. The angle changes only from 110 to 100 degrees, so the
            // fall below 0.9 comes from how fast the player turns.
            Engine.Frame();
            Assert.True(cs.Opacity < 0.9f, "opacity " + cs.Opacity);
        }

        [Fact]
        public void WebPullReelsAnEscapingPlayerInAndSnapsPastWebBreakMeters()
        {
            SandSpiderAI spider = WebShot();
            // Records x before the pull. 0.8 s of reeling must bring the player more than 1 m back
            // towards the spider, on -x.
            float x = Player.transform.position.x;
            Engine.Run(0.8f, 0.05f);
            Assert.True(Player.transform.position.x < x - 1f, "at " + Player.transform.position);
            // Half a metre past WebBreakMeters from the spider snaps the line. The spider then
            // chases the same player, in state 2.
            Round.MovePlayer(Player, spider.transform.position + new Vector3(Plugin.WebBreakMeters.Value + 0.5f, 0f, 0f));
            Assert.True(RunUntil(() => Logged("Spider web: the line snapped"), 0.5f));
            Assert.Equal(2, spider.currentBehaviourStateIndex);
            Assert.Same(Player, spider.targetPlayer);
        }

        [Fact]
        public void StalkGrabNotFoughtWrapsThePlayer()
        {
            WebShot();
            // With no struggle input, the grab runs on to the wrap and the cocoon. Each step has
            // its own time limit.
            Assert.True(RunUntil(() => Logged("Stalker grab: the spider has hold of player 0"), 3f));
            Assert.True(RunUntil(() => Logged("the spider wraps them"), 5f));
            Assert.True(RunUntil(() => Cocoon.IsCocooned(Player), 3f));
        }

        [Fact]
        public void StalkGrabWonLeavesThePlayerAloneForTheCooldown()
        {
            Plugin.StalkGrabCooldownSeconds.Value = 3f;
            SandSpiderAI spider = WebShot();
            // 2 m from the spider is close enough for the grab to come within half a second.
            Round.MovePlayer(Player, spider.transform.position + new Vector3(2f, 0f, 0f));
            Assert.True(RunUntil(() => Logged("Stalker grab: the spider has hold of player 0"), 0.5f));
            // Taps the struggle key until the break-free line appears, at most 30 times. A
            // struggle that never succeeds then fails the assert below instead of looping forever.
            for (int i = 0; i < 30 && !Logged("broke free"); i++)
                Tap(Plugin.StruggleKey.Value);
            Assert.True(Logged("Stalker grab: player 0 broke free; the spider leaves them alone for 3 s"));
            Assert.False(Cocoon.IsCocooned(Player));

            // A chase forced during the 3 s cooldown is undone within 0.3 s, back to state 0. The
            // same forced chase after the cooldown has run out stays in state 2.
            spider.targetPlayer = Player;
            spider.SwitchToBehaviourState(2);
            Engine.Run(0.3f, 0.05f);
            Assert.Equal(0, spider.currentBehaviourStateIndex);
            // 3 s more takes the time since the break past the cooldown.
            Engine.Run(3f, 0.05f);
            spider.targetPlayer = Player;
            spider.SwitchToBehaviourState(2);
            Engine.Run(0.3f, 0.05f);
            Assert.Equal(2, spider.currentBehaviourStateIndex);
        }

        // ---- tree spiders -----------------------------------------------------------------------

        private SandSpiderAI UpATree()
        {
            // The 30 s limit covers the walk to a tree and the climb. Trees log the same waiting
            // line as ceilings.
            SandSpiderAI spider = Round.SpawnSpider(Round.Outdoors);
            Assert.True(RunUntil(() => Logged("Ceiling spider: in place, waiting"), 30f));
            Assert.True(Logged("Tree spider: heading to a tree"));
            // The mesh sits between 5 m and StandInRound.TreeHeight up the trunk.
            Assert.InRange(spider.meshContainer.position.y, 5f, StandInRound.TreeHeight);
            return spider;
        }

        // A spot on the ground `metres` from the spider, on its side away from the trunk.
        private static Vector3 AwayFromTrunk(SandSpiderAI spider, float metres)
        {
            Vector3 trunk = Ceiling.Get(spider, false).TreePos;
            Vector3 d = spider.transform.position - trunk;
            d.y = 0f;
            // Uses the horizontal direction from the trunk to the spider, or +x when the spider is
            // within 0.1 m of the trunk's axis.
            d = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.right;
            // The distance is measured from the trunk's axis, not from the spider: metres plus 0.6
            // m, at ground level. For example, with the trunk at the origin, the spider at (3, 5,
            // 4) and metres 1, the direction is (0.6, 0, 0.8) and the spot is (0.96, 0, 1.28).
            return new Vector3(trunk.x, 0f, trunk.z) + d * (metres + 0.6f);
        }

        [Fact]
        public void TreeSpiderClimbsATrunkAndDropsOnAPlayerBeneath()
        {
            TreeSpiders(stalk: false);
            SandSpiderAI spider = UpATree();
            Round.MovePlayer(Player, AwayFromTrunk(spider, 1f));
            // The player looks straight at the spider's mesh, and the drop must still come within
            // 3 s.
            Face(Player, spider.meshContainer.position);
            Assert.True(RunUntil(() => spider.currentBehaviourStateIndex == 2, 3f));
            Assert.True(Logged("Ceiling spider: drops on player 0"));
        }

        [Fact]
        public void TreeSpiderComesDownToStalkAnUnseenPlayer()
        {
            TreeSpiders(stalk: true);
            SandSpiderAI spider = UpATree();
            Vector3 at = AwayFromTrunk(spider, 8f);
            Round.MovePlayer(Player, at);
            // The player stands 8 m out with their back turned. The spider must decide within a
            // second and reach the ground within five.
            Face(Player, spider.transform.position, 180f);
            Assert.True(RunUntil(() => Logged("Tree spider: comes down to stalk player 0"), 1f));
            Assert.True(RunUntil(() => Logged("Tree spider: down from the tree, stalking player 0"), 5f));
        }

        // The spider bites the player outdoors beside a tree and, when it has wrapped them, hangs them.
        private SandSpiderAI CatchOutdoors() => BittenAndHungAt(StandInRound.TreeSpots[0] + new Vector3(3f, 0f, 0f));

        [Fact]
        public void TreeSpiderHangsItsCatchFromATree()
        {
            TreeSpiders(stalk: false);
            CatchOutdoors();
            Assert.True(Logged("Tree spider: hangs its catch from 'Tree"));
            Assert.True(RunUntil(() => Logged("Tree hang: cocoon now"), 3f));
        }

        [Fact]
        public void OutdoorSpiderWithNoCeilingOrTreeDropsTheCocoon()
        {
            TreeSpiders(stalk: false);
            // Turning TreeEnabled off after TreeSpiders leaves the outdoor spider with nowhere to
            // hang its catch.
            Plugin.TreeEnabled.Value = false;
            CatchOutdoors();
            Assert.True(Logged("Outdoor spider: no ceiling to hang player 0 from, so it drops the cocoon here"));
        }

        // ---- a client's view of the ceiling pose ------------------------------------------------

        [Fact]
        public void CeilingPoseReachesAClient()
        {
            // Adds player 1, 5 m along z from the outdoor spot, before the spider climbs.
            Round.AddPlayer(1, Round.Outdoors + new Vector3(0f, 0f, 5f));
            SandSpiderAI spider = WaitingOnTheCeiling();
            Ceiling.CS cs = Ceiling.Get(spider, false);
            Engine.Run(0.2f, 0.05f);
            // The pose sent through the game's own position sync keeps the mesh at floor level.
            // The depth, roll and opacity are checked below in the DepthSync message instead.
            Assert.True(spider.meshContainerServerPosition.y < 0.1f, "sent pose " + spider.meshContainerServerPosition);
            // FindLast takes the newest DepthSync message in the outbox.
            OutboxMessage sent = Round.Net.CustomMessagingManager.TakeOutbox().FindLast(m => m.Name == DepthSync.Name);
            Assert.NotNull(sent);

            ulong id = spider.NetworkObjectId;
            OnClient(spider.NetworkObject, () =>
            {
                // Removes the client's record for this spider first, so the checks below see only
                // what this delivery wrote.
                Trapdoor.Remote.Remove(id);
                Assert.True(Round.Net.CustomMessagingManager.Deliver(sent));
                Trapdoor.RemoteInfo info = Trapdoor.Remote[id];
                // Target is the negative of the ceiling height, so for a 3 m height it is -3. The
                // roll is 180 degrees and the opacity matches the host's value.
                Assert.Equal(-cs.Height, info.Target, 2);
                Assert.Equal(180f, info.RollTarget, 1);
                Assert.Equal(cs.Opacity, info.OpTarget, 2);
                Assert.True(Logged("Depth message received: spider " + id));
            });
        }
    }
}
