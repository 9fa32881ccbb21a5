/*
 * Drives the plug-in's debug number-pad keys through a simulated keyboard and checks what each key
 * spawns, kills, logs or shows. Every key goes through Press, which holds it for a single engine
 * frame, so each call is one press. Most tests first turn on Plugin.EnableDebugSpawn. One test
 * shows that without it no key acts, and that with Plugin.DebugKeysNeedShift set only presses with
 * left shift held count. Results are read back from the log, the HUD's shown tips, the enemies in
 * the scene and the burrow-spot file in the config folder.
 */
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class TestingKeyTests : RoundTest
    {
        /// <summary>
        /// Left shift goes down before the key, so both are held during the same frame. ReleaseAll
        /// afterwards means no key stays down into the next call.
        /// </summary>
        static void Press(Key key, bool shift = false)
        {
            if (shift) Keyboard.current.Press(Key.LeftShift);
            Keyboard.current.Press(key);
            Engine.Frame();
            Keyboard.current.ReleaseAll();
        }

        /// <summary>
        /// Every debug key these tests use. They are swept in one loop to show that none of them
        /// acts while the testing switch is off, or while shift is required and not held.
        /// </summary>
        static readonly Key[] Keys =
        {
            Key.Numpad1, Key.Numpad2, Key.Numpad3, Key.Numpad4, Key.Numpad5, Key.Numpad6, Key.Numpad7,
            Key.Numpad8, Key.Numpad9, Key.NumpadMinus,
        };

        [Fact]
        public void SpawnKeysPutEachMonsterInFrontOfTheHost()
        {
            Plugin.EnableDebugSpawn.Value = true;
            Press(Key.Numpad1);
            Press(Key.Numpad2);
            Press(Key.Numpad3);
            // Each monster must land within 0.5 m of a point 7 m straight ahead of the host. For
            // example, a host at the origin facing +z gives the point (0, 0, 7).
            Vector3 ahead = Round.LocalPlayer.transform.position + Round.LocalPlayer.transform.forward * 7f;
            // Exactly three enemies means each key spawned one monster and nothing else was in the
            // level.
            EnemyAI[] spawned = Object.FindObjectsOfType<EnemyAI>();
            Assert.Equal(3, spawned.Length);
            foreach (EnemyAI ai in spawned)
            {
                // The monster must be spawned on the network and registered with the round
                // manager, not just instantiated.
                Assert.True(ai.NetworkObject.IsSpawned);
                Assert.Contains(ai, Round.Manager.SpawnedEnemies);
                Assert.InRange(Vector3.Distance(ai.transform.position, ahead), 0f, 0.5f);
            }
            Assert.Contains(spawned, e => e is SandSpiderAI);
            Assert.Contains(spawned, e => e is FlowermanAI);
            Assert.Contains(spawned, e => e is HoarderBugAI);
            Assert.True(Logged("Spawn key: bunker spider spawned at "));
            Assert.True(Logged("Spawn key: Bracken spawned at "));
            Assert.True(Logged("Spawn key: loot bug spawned at "));
        }

        [Fact]
        public void HostOnlyKeysRefuseOnAClient()
        {
            Plugin.EnableDebugSpawn.Value = true;
            // The spider is placed while still on the host, so the clear key has one enemy it
            // could wrongly kill from the client.
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(5f, 0f, 0f));
            // Inside this block the code runs as a client. The spawn, fake-hit and clear keys must
            // each refuse with a log line, and the single spider must stay alive.
            OnClient(spider.NetworkObject, () =>
            {
                Press(Key.Numpad1);
                Press(Key.Numpad4);
                Press(Key.Numpad6);
                Assert.True(Logged("Spawn key: only the host can spawn a bunker spider."));
                Assert.True(Logged("Fake hit key: only the host can use it."));
                Assert.True(Logged("Clear key: only the host can kill enemies."));
                Assert.Single(Object.FindObjectsOfType<EnemyAI>());
                Assert.False(spider.isEnemyDead);
            });
            Engine.Frame();
        }

        [Fact]
        public void KeysNeedTheTestingSwitchAndShiftWhenAsked()
        {
            // A snare flea is placed and given a frame, so the clear and flea-watch keys would
            // have a target if they wrongly acted.
            CentipedeAI flea = Round.SpawnCentipede(Round.Indoors + new Vector3(3f, 0f, 0f));
            Engine.Frame();
            // First sweep: the testing switch is still off.
            foreach (Key k in Keys) Press(k);
            Plugin.EnableDebugSpawn.Value = true;
            Plugin.DebugKeysNeedShift.Value = true;
            // Second sweep: the switch is on and shift is required, but shift is not held.
            foreach (Key k in Keys) Press(k);
            // Neither sweep may log a key or flea-watch line, show a tip, spawn anything or kill
            // the flea.
            Assert.DoesNotContain(Log, l => l.Contains(" key") || l.Contains("Flea watch"));
            Assert.Empty(Round.Hud.TipsShown);
            Assert.Single(Object.FindObjectsOfType<EnemyAI>());
            Assert.False(flea.isEnemyDead);

            // The same spawn key now works with shift held, so the earlier refusals came only from
            // the missing shift.
            Press(Key.Numpad1, shift: true);
            Assert.True(Logged("Spawn key: bunker spider spawned at "));
        }

        [Fact]
        public void FakeHitMakesTheCarryingSpiderDropTheCocoon()
        {
            Plugin.EnableDebugSpawn.Value = true;
            // No spider is carrying anyone yet, so the first press must only log that there is
            // nothing to drop.
            Press(Key.Numpad4);
            Assert.True(Logged("Fake hit key: no spider is carrying anyone right now."));
            SandSpiderAI spider = CarryingSpider();
            Assert.False(Logged("Grab: spider="));
            Press(Key.Numpad4);
            Assert.True(Logged("Fake hit key: dropping player 0 as if the spider had been hit."));
            Assert.True(Logged("Player 0 was dropped by the spider"));
            Assert.True(Cocoon.IsCocooned(Round.LocalPlayer));
            // After the drop the victim stays cocooned, and the spider's HeldBody field must read
            // null.
            Assert.Null(HeldBody.GetValue(spider));
        }

        [Fact]
        public void FakeBiteVenomsAndCollapseKeyEndsTheVenomAtOnce()
        {
            Plugin.EnableDebugSpawn.Value = true;
            // A 30 s venom outlasts this test, so only the collapse key can end it early.
            Plugin.VenomSeconds.Value = 30f;
            PlayerControllerB me = Round.LocalPlayer;
            // Both keys are pressed before any spider exists and while no venom is active, so each
            // must only log its refusal.
            Press(Key.Numpad5);
            Press(Key.Numpad7);
            Assert.True(Logged("Debug key: you are not under venom right now, nothing to collapse."));
            Assert.True(Logged("Debug key: no spider in the level to fake a bite with"));

            Round.SpawnSpider(Round.Indoors + new Vector3(6f, 0f, 0f));
            // One second is run so the new spider is in the level before the fake bite is asked
            // for.
            Engine.Run(1f);
            Press(Key.Numpad7);
            Assert.True(Logged("Debug key: faking a bite on player 0 from the spider "));
            Engine.Run(1f);
            Assert.True(Cocoon.IsVenomed(me));
            // The collapse key must end the venom at once; one frame later the player is no longer
            // venomed.
            Press(Key.Numpad5);
            Engine.Frame();
            Assert.True(Logged("Debug key: collapsing player 0 from the venom now."));
            Assert.False(Cocoon.IsVenomed(me));
        }

        [Fact]
        public void ClearKeyKillsWhatCanDieAndRemovesTheRest()
        {
            Plugin.EnableDebugSpawn.Value = true;
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(5f, 0f, 0f));
            MaskedPlayerEnemy undying = Round.SpawnMasked(Round.Indoors + new Vector3(-5f, 0f, 0f));
            // With canDie false this Masked cannot be killed, so the clear key has to remove it
            // instead. Its count appears separately in the log line below.
            undying.enemyType = new EnemyType { enemyName = "Masked", canDie = false, destroyOnDeath = false };
            Engine.Run(0.5f);
            Press(Key.Numpad6);
            Engine.Frame();
            Assert.True(spider.isEnemyDead);
            // Unity's overloaded == reports a destroyed object as null, so this checks the Masked
            // was destroyed and not merely marked dead.
            Assert.True(undying == null);
            Assert.DoesNotContain(Round.Manager.SpawnedEnemies, e => e == undying);
            Assert.True(Logged("Clear key: killed 1 enemies, removed 1 that cannot die."));
        }

        [Fact]
        public void BurrowSpotKeysMarkSaveShowAndRemoveSpots()
        {
            Plugin.EnableDebugSpawn.Value = true;
            string file = Path.Combine(Paths.ConfigPath, "Landevia.HungToDry.TrapdoorSpots.txt");
            // The player starts indoors, so marking is refused with a tip instead of a saved spot.
            Press(Key.Numpad8);
            Assert.Contains(Round.Hud.TipsShown, t => t.Body == "Burrow spots go outdoors, not inside the facility or the ship.");

            Round.MovePlayer(Round.LocalPlayer, Round.Outdoors + new Vector3(0f, 0f, 40f));
            Press(Key.Numpad8);
            Engine.Frame();
            // Each saved line holds the level name and the spot's x, y and z to two decimals,
            // separated by semicolons. Outdoors + (0, 0, 40) is saved as 40.00;0.00;40.00.
            Assert.Contains("ProvingGround;40.00;0.00;40.00", File.ReadAllLines(file));
            Assert.Contains(Round.Hud.TipsShown, t => t.Body.StartsWith("Burrow spot ") && t.Body.EndsWith(" marked on this moon."));
            // The marker pad sits 0.03 m above the spot.
            Assert.Equal(new Vector3(40f, 0.03f, 40f), Marker().transform.position);
            // the beam: 0.4 m wide, 150 m tall, rising from the pad
            Bounds beam = Object.FindObjectsOfType<MeshRenderer>().First(r => r.transform.parent == Marker().transform).bounds;
            Assert.Equal(0.4f, beam.size.x, 2);
            Assert.Equal(150f, beam.size.y, 1);
            Assert.Equal(0.03f, beam.min.y, 2);

            // The player is now sqrt(3² + 1²) ≈ 3.16 m from the spot, inside the 4 m range the
            // remove key searches.
            Round.MovePlayer(Round.LocalPlayer, Round.Outdoors + new Vector3(3f, 0f, 41f));
            Press(Key.NumpadMinus);
            Assert.DoesNotContain("ProvingGround;40.00;0.00;40.00", File.ReadAllLines(file));
            Assert.True(Logged("Burrow spots: removed the spot at "));
            Engine.Frame();
            Assert.Null(Marker());
            // The spot is already gone, so a second remove finds nothing within 4 m and only shows
            // a tip.
            Press(Key.NumpadMinus);
            Assert.Contains(Round.Hud.TipsShown, t => t.Body == "No spot within 4 m.");
        }

        /// <summary>
        /// Finds the first marker by its fixed object name. It returns null once that marker is
        /// destroyed, which the removal check relies on.
        /// </summary>
        static GameObject Marker()
        {
            foreach (MeshRenderer r in Object.FindObjectsOfType<MeshRenderer>())
                if (r.gameObject.name == "HungToDry_BurrowSpot_1") return r.gameObject;
            return null;
        }

        [Fact]
        public void FleaWatchKeyLogsTheNearestSnareFlea()
        {
            Plugin.EnableDebugSpawn.Value = true;
            // With no flea in the level the key only logs that there is none.
            Press(Key.Numpad9);
            Assert.True(Logged("Flea watch (F5): no snare flea in the level."));
            Round.SpawnCentipede(Round.Indoors + new Vector3(4f, 0f, 0f));
            Engine.Frame();
            Press(Key.Numpad9);
            // Half a second gives the watch time to log its start line and the flea's parts.
            Engine.Run(0.5f);
            Assert.True(Logged("=== Flea watch (F5) started on a flea "));
            Assert.True(Logged("Flea part: Animator at "));
        }
    }
}
