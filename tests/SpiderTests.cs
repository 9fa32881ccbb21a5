/*
 * Checks how configuration changes a spider's speed, webs, sound, networking and spawning. Most
 * tests spawn through Spider, which first turns off the ceiling ambush, tree stalking, trapdoor
 * and tree behaviours and ceiling strands, so only the behaviour under test acts. Tests then run
 * the engine and read the spider's agent, web list, audio and the log. Reflection reaches private
 * game fields such as the web-placing timer.
 */
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class SpiderTests : RoundTest
    {
        // A plain bunker spider: no ceiling ambush, no stalking, no trapdoor or tree.
        private SandSpiderAI Spider(Vector3 at, bool? outside = null)
        {
            Plugin.CeilingEnabled.Value = false;
            Plugin.TreeStalk.Value = false;
            Plugin.TrapdoorEnabled.Value = false;
            Plugin.TreeEnabled.Value = false;
            Plugin.CeilingWebChance.Value = 0f;
            SandSpiderAI spider = Round.SpawnSpider(at, outside);
            // One frame lets the spider's first update run before its values are read.
            Engine.Frame();
            return spider;
        }

        /// <summary>
        /// Drops a point to floor height, y = 0, for standing the player on it.
        /// </summary>
        private static Vector3 Ground(Vector3 p) => new Vector3(p.x, 0f, p.z);

        [Fact]
        public void ChaseBoostOnlyWithLineOfSight()
        {
            PlayerControllerB player = Round.LocalPlayer;
            // Player and spider start 8 m apart in a straight corridor, with the spider already
            // chasing.
            Round.MovePlayer(player, new Vector3(-34f, 0f, -7f));
            SandSpiderAI spider = Spider(new Vector3(-26f, 0f, -7f));
            spider.targetPlayer = player;
            spider.SwitchToBehaviourState(2);
            Engine.Run(2.5f, 0.05f);
            // With the player in sight, the chase speed climbs above 6.5.
            Assert.True(spider.agent.speed > 6.5f, "boosted speed " + spider.agent.speed);
            // Running at the player, the body keeps up with the boosted agent.
            spider.SetMovingTowardsTargetPlayer(player);
            Engine.Run(0.8f, 0.05f);
            // The visible body stays within 0.5 m of the agent at the boosted speed.
            Assert.True(Vector3.Distance(spider.meshContainer.position, spider.transform.position) < 0.5f, "body behind");
            spider.SetDestinationToPosition(spider.transform.position);
            // Behind the corridor's two walls.
            Round.MovePlayer(player, new Vector3(-26f, 0f, 7f));
            Engine.Run(1.5f, 0.05f);
            // After 1.5 s out of sight, the speed settles back to 5.5.
            Assert.Equal(5.5f, spider.agent.speed, 2);
        }

        [Fact]
        public void TrippedWebSendsTheSpiderRushingThere()
        {
            SandSpiderAI spider = Spider(Round.Corridor);
            Assert.True(spider.AttemptPlaceWebTrap());
            spider.SetDestinationToPosition(Round.Indoors);
            Engine.Run(4f, 0.05f);
            // A tripped-web message alone sets the speed to 4.25 and logs no failure; the rush
            // above 8.5 comes only once the player stands in web 0.
            spider.PlayerTripWebClientRpc(9, 0);
            Engine.Frame(0.05f);
            Assert.Equal(4.25f, spider.agent.speed, 2);
            Assert.False(Logged("failed"));

            Round.MovePlayer(Round.LocalPlayer, Ground(spider.webTraps[0].centerOfWeb.position));
            Engine.Run(0.2f, 0.05f);
            Assert.Equal(0, spider.lastTripTrapID);
            Assert.True(spider.agent.speed > 8.5f, "rush speed " + spider.agent.speed);
            // Sent to the web, the rush ends as the body gets there, before its 4 s are up.
            spider.SetDestinationToPosition(spider.webTraps[0].centerOfWeb.position);
            // RunUntil gives up after 3 s, under the 4 s the rush could last.
            Assert.True(RunUntil(() => spider.agent.speed < 4.3f, 3f), "still rushing");
            Assert.True(Vector3.Distance(spider.meshContainer.position, spider.webTraps[0].centerOfWeb.position) < 2.5f);
        }

        [Fact]
        public void MoreWebsFasterPlacingWiderPatrol()
        {
            Plugin.WebCountMultiplier.Value = 3f;
            Plugin.WebPlaceRateMultiplier.Value = 2f;
            Plugin.PatrolRadiusMultiplier.Value = 2f;
            SandSpiderAI spider = Spider(Round.Indoors + new Vector3(5f, 0f, 0f));
            float before = SincePlacing(spider);
            Engine.Run(1f, 0.05f);
            // A count of 12 at ×3 means a base of 4 webs, and a search width of 34 at ×2 means a
            // base of 17.
            Assert.Equal(12, spider.maxWebTrapsToPlace);
            Assert.Equal(34f, spider.patrolHomeBase.searchWidth);
            // At rate ×2, the placing timer gains about 2 s per simulated second.
            Assert.InRange(SincePlacing(spider) - before, 1.95f, 2.05f);
        }

        /// <summary>
        /// Reads the private web-placing timer by reflection.
        /// </summary>
        private static float SincePlacing(SandSpiderAI s) =>
            (float)typeof(SandSpiderAI).GetField("timeSincePlacingWebTrap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s);

        [Fact]
        public void WebCloserThanWebMinSpacingIsRefused()
        {
            SandSpiderAI spider = Spider(Round.Corridor);
            Assert.True(spider.AttemptPlaceWebTrap());
            // A second web at the same spot is refused; with spacing 0 it is allowed.
            spider.AttemptPlaceWebTrap();
            Assert.Single(spider.webTraps);
            Plugin.WebMinSpacing.Value = 0f;
            spider.AttemptPlaceWebTrap();
            Assert.Equal(2, spider.webTraps.Count);
        }

        [Fact]
        public void StrandHungFromTheCeilingAtCeilingWebChance()
        {
            // Debug logging makes the strand message appear.
            Plugin.DebugLogging.Value = true;
            SandSpiderAI spider = Spider(Round.Indoors + new Vector3(0f, 0f, 5f));
            spider.AttemptPlaceWebTrap();
            // At 0% ceiling chance nothing is placed at this spot; at 100%, one strand hangs from
            // above 4.5 m with a capsule collider.
            Assert.Empty(spider.webTraps);
            Plugin.CeilingWebChance.Value = 100f;
            spider.AttemptPlaceWebTrap();
            SandSpiderWebTrap strand = Assert.Single(spider.webTraps);
            Assert.True(strand.transform.position.y > 4.5f);
            Assert.NotNull(strand.GetComponent<CapsuleCollider>());
            Assert.True(Logged("hung a strand from the ceiling"));
        }

        [Fact]
        public void PlayerInsideOnlyAShortStrandsCapsuleIsCaught()
        {
            SandSpiderAI spider = Spider(Round.Indoors + new Vector3(0f, 0f, 5f));
            Vector3 top = Round.Indoors + new Vector3(4f, 4.95f, 0f);
            // 2.6 m down, ending above the player's head; the capsule reaches 4 m down the strand.
            spider.SpawnWebTrapServerRpc(top, top + new Vector3(0.5f, -2.6f, 0f));
            // The player stands 0.6 m to the side below the strand's top and is still caught by
            // trap 0.
            Round.MovePlayer(Round.LocalPlayer, Ground(top) + new Vector3(0.6f, 0f, 0f));
            Engine.Run(0.2f, 0.05f);
            Assert.Equal(0, spider.lastTripTrapID);
        }

        [Fact]
        public void FootstepRangeShortensTheSpidersSteps()
        {
            Plugin.SpiderFootstepRange.Value = 0.5f;
            // Spawned directly, not through Spider. One frame later the footstep range is half its
            // starting value and the volume stays at 1.
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(5f, 0f, 0f));
            float max = spider.footstepAudio.maxDistance;
            Engine.Frame();
            Assert.Equal(max * 0.5f, spider.footstepAudio.maxDistance, 2);
            Assert.Equal(1f, spider.footstepAudio.volume, 2);
        }

        [Fact]
        public void JoinerSmoothsASpiderOwnedElsewhere()
        {
            Round.AddPlayer(1, Round.Indoors + new Vector3(0f, 0f, 6f));
            SandSpiderAI spider = Spider(Round.Indoors + new Vector3(4f, 0f, 0f));
            spider.NetworkObject.ChangeOwnership(1);
            Vector3 from = spider.meshContainer.position;
            // A 3 m jump is eased: one frame moves at most 1 m, and after 1 s the body has arrived
            // to within 0.1 m.
            spider.SyncMeshContainerPositionClientRpc(from + new Vector3(3f, 0f, 0f), Vector3.zero);
            Engine.Frame();
            Assert.InRange(spider.meshContainerServerPosition.x - from.x, 0.001f, 1f);
            Engine.Run(1f, 0.05f);
            Assert.Equal(from.x + 3f, spider.meshContainerServerPosition.x, 1);
            // Over 6 m away it snaps.
            spider.SyncMeshContainerPositionClientRpc(from + new Vector3(13f, 0f, 0f), Vector3.zero);
            Engine.Frame();
            Assert.Equal(from.x + 13f, spider.meshContainerServerPosition.x, 2);
        }

        [Fact]
        public void WebStuckSoundStopsWhenNobodyIsInTheWeb()
        {
            Plugin.DebugLogging.Value = true;
            SandSpiderAI spider = Spider(Round.Corridor);
            spider.AttemptPlaceWebTrap();
            SandSpiderWebTrap web = spider.webTraps[0];
            Round.MovePlayer(Round.LocalPlayer, Ground(web.centerOfWeb.position));
            // Standing in the web for 2 s starts its stuck sound.
            Engine.Run(2f, 0.05f);
            Assert.True(web.webAudio.isPlaying);

            Round.MovePlayer(Round.LocalPlayer, Round.Indoors);
            Engine.Frame(0.05f);
            // The game's loop left running with nobody there.
            web.webAudio.loop = true;
            web.webAudio.Play();
            Engine.Run(1.2f, 0.05f);
            Assert.False(web.webAudio.isPlaying);
            Assert.True(Logged("Web stuck-sound was still looping with nobody in the web"));
        }

        [Fact]
        public void OutdoorWebKeepsItsPlayerWhenTheSpiderDies()
        {
            PlayerControllerB player = Round.LocalPlayer;
            Round.MovePlayer(player, Round.Outdoors);
            SandSpiderAI outdoor = Spider(Round.Outdoors + new Vector3(4f, 0f, 0f));
            // An outdoor web laid across the player's spot slows them.
            outdoor.SpawnWebTrapServerRpc(Round.Outdoors + new Vector3(0f, 0.5f, -2f), Round.Outdoors + new Vector3(0f, 0.5f, 2f));
            Engine.Frame();
            Assert.Equal(1, player.isMovementHindered);
            // Killing the outdoor spider leaves the player slowed; killing the indoor one below
            // frees them.
            outdoor.KillEnemy();
            Assert.Equal(1, player.isMovementHindered);

            Round.MovePlayer(player, Round.Indoors);
            Engine.Frame();
            SandSpiderAI indoor = Spider(Round.Corridor);
            indoor.AttemptPlaceWebTrap();
            Round.MovePlayer(player, Ground(indoor.webTraps[0].centerOfWeb.position));
            Engine.Frame();
            Assert.Equal(1, player.isMovementHindered);
            indoor.KillEnemy();
            Assert.Equal(0, player.isMovementHindered);
        }

        [Fact]
        public void HitFromSomethingThatIsNotAPlayerIsSwallowed()
        {
            Plugin.DebugLogging.Value = true;
            SandSpiderAI spider = Spider(Round.Indoors + new Vector3(4f, 0f, 0f));
            // A hit with no player attached leaves HP at 2 and is only logged.
            spider.HitEnemy(1, null);
            Assert.Equal(2, spider.enemyHP);
            Assert.True(Logged("Spider hit by something that is not a player"));
        }

        [Fact]
        public void OutdoorSpawnRarityPutsTheSpiderOutsideAndZeroTakesItOut()
        {
            // A rarity of 35 adds the spider to the level's outside list; 0.4, below one whole
            // point, removes it again on the next load.
            Plugin.OutdoorSpawnRarity.Value = 35f;
            Round.LoadLevel();
            Assert.Equal(35, StandInRound.Level.OutsideEnemies.Find(e => e.enemyType == StandInRound.SpiderType).rarity);
            Assert.True(Logged("bunker spiders can now spawn outside on '9 Proving Ground' (rarity 35)"));
            Plugin.OutdoorSpawnRarity.Value = 0.4f;
            Round.LoadLevel();
            Assert.DoesNotContain(StandInRound.Level.OutsideEnemies, e => e.enemyType == StandInRound.SpiderType);
        }

        [Fact]
        public void SpiderStandingOutdoorsIsOutdoorsOnTheHostAndOnAClient()
        {
            Round.AddPlayer(1, Round.Indoors + new Vector3(0f, 0f, 6f));
            // Spawned as indoors while standing outdoors, the spider corrects itself to outdoors
            // at once.
            SandSpiderAI spider = Spider(Round.Outdoors, outside: false);
            Assert.True(spider.isOutside);
            Assert.True(Logged("Spider side sync: this spider stands outdoors"));
            // 2.5 s lets the outdoor sync message go out.
            Engine.Run(2.5f, 0.05f);
            OutboxMessage sent = Round.Net.CustomMessagingManager.TakeOutbox().FindLast(m => m.Name == OutdoorSync.Name);
            Assert.NotNull(sent);
            OnClient(spider.NetworkObject, () =>
            {
                // On the client the flag is reset to indoors, and delivering the host's message
                // sets it back.
                spider.isOutside = false;
                Assert.True(Round.Net.CustomMessagingManager.Deliver(sent));
                Assert.True(spider.isOutside);
                Assert.True(Logged("Outdoor sync: the host says this spider is outdoors"));
            });
        }
    }
}
