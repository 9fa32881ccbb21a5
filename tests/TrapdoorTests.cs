/*
 * Runs trapdoor spiders end to end: site choice, burrow building, sinking, gripping players on the
 * trip lines, breaking free, burial, digging out, and depth sync over named custom messages. The
 * helpers build on each other. TrapdoorsOnly sets the config, and DugIn waits for the dug-in log
 * line. Gripped moves the host onto the lines, and TeammateBuried grips player 1 and feeds in that
 * client's lost-grip message. Network traffic is checked by taking sent messages from the outbox
 * and feeding bytes back with Receive or Deliver. The last tests change the files beside the
 * plug-in and reset cached static fields by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class TrapdoorTests : RoundTest
    {
        private PlayerControllerB Me => Round.LocalPlayer;

        // Every outdoor spider a trapdoor spider: no stalkers, no tree spiders.
        private static void TrapdoorsOnly()
        {
            Plugin.TrapdoorEnabled.Value = true;
            Plugin.TreeEnabled.Value = false;
            Plugin.StalkDirectChance.Value = 0f;
        }

        /// <summary>
        /// Waits up to 40 s of game time for the spider to reach a site and dig in, and fails the
        /// test if it never does.
        /// </summary>
        private SandSpiderAI DugIn()
        {
            TrapdoorsOnly();
            SandSpiderAI spider = Round.SpawnSpider(Round.Outdoors);
            Assert.True(RunUntil(() => Logged("Trapdoor spider: dug in, waiting under its lid."), 40f));
            return spider;
        }

        /// <summary>
        /// Get with false is a lookup here. Another test shows it gives null for a spider that
        /// never became a trapdoor spider.
        /// </summary>
        private static Vector3 Home(SandSpiderAI s) => Trapdoor.Get(s, false).Home;

        // The spider's burrow: the one at its home.
        private static Transform Burrow(SandSpiderAI s, string part = null)
        {
            // Single fails the test unless exactly one burrow lies within 0.5 m of the spider's
            // home.
            Transform root = UnityEngine.Object.FindObjectsOfType<Transform>()
                .Single(t => t.name == "HungToDry_TrapdoorBurrow" && Vector3.Distance(t.position, Home(s)) < 0.5f);
            // With a part name, the first matching child of that burrow is returned instead of the
            // burrow itself.
            return part == null ? root : root.GetComponentsInChildren<Transform>().First(t => t.name == part);
        }

        // The host player steps onto the lines and is gripped.
        private SandSpiderAI Gripped()
        {
            SandSpiderAI spider = DugIn();
            // 2.5 m from the home is on the lines. The peek test shows that 6 m is near but off
            // them.
            Round.MovePlayer(Me, Home(spider) + new Vector3(2.5f, 0f, 0f));
            Assert.True(RunUntil(() => TrapdoorGrip.Gripping(spider), 1f));
            return spider;
        }

        // The victim's game, as a teammate's client sends it: the grip on them is lost.
        private void TeammateLosesTheGrip(SandSpiderAI spider, int victim)
        {
            // The message is 17 bytes. The spider's 8-byte network id comes first, then the
            // victim's 4-byte index at offset 8, a 4-byte float 1 at offset 12, and the Lost code
            // in the last byte. BitConverter writes in this machine's byte order.
            byte[] data = new byte[17];
            BitConverter.GetBytes(spider.NetworkObjectId).CopyTo(data, 0);
            BitConverter.GetBytes(victim).CopyTo(data, 8);
            BitConverter.GetBytes(1f).CopyTo(data, 12);
            data[16] = TrapdoorGrip.Lost;
            // The message is received under the grip message name, as though sent by the victim's
            // own client id.
            Round.Net.CustomMessagingManager.Receive(TrapdoorGrip.Name, (ulong)victim, data);
        }

        /// <summary>
        /// Player 1 is gripped on the host, then the host is told the grip was lost, as that
        /// teammate's game would send. The burial follows within 15 s. The copy s is needed because
        /// a lambda cannot capture an out parameter.
        /// </summary>
        private PlayerControllerB TeammateBuried(out SandSpiderAI spider)
        {
            SandSpiderAI s = spider = DugIn();
            PlayerControllerB mate = Round.AddPlayer(1, Home(s) + new Vector3(2.5f, 0f, 0f));
            Assert.True(RunUntil(() => TrapdoorGrip.Gripping(s), 1f));
            TeammateLosesTheGrip(s, 1);
            Assert.True(RunUntil(() => Logged("its victim is buried"), 15f));
            return mate;
        }

        // ---- burrows, grips and burials ---------------------------------------------------------

        [Fact]
        public void TrapdoorSpiderWalksToASiteBuildsItsBurrowAndSinksToTrapdoorDepth()
        {
            // A 1.5 m depth is set before the spider exists, so it is used from the start.
            Plugin.TrapdoorDepth.Value = 1.5f;
            SandSpiderAI spider = DugIn();
            Assert.True(Logged("Trapdoor spider: heading to a burrow site"));
            Assert.True(Trapdoor.Applies(spider));
            Assert.Equal(1.5f, Trapdoor.DepthOf(spider), 2);
            // The spider's mesh sits 1.5 m below its transform, so it is the mesh that sinks.
            Assert.Equal(-1.5f, spider.meshContainer.position.y - spider.transform.position.y, 1);
            // A finished burrow has seven trip lines and a lid.
            Assert.Equal(7, Burrow(spider).GetComponentsInChildren<Transform>().Count(t => t.name == "TripLine"));
            Assert.NotNull(Burrow(spider, "Lid"));
        }

        [Fact]
        public void WithTrapdoorSpidersOffNoSpiderIsOne()
        {
            TrapdoorsOnly();
            // TrapdoorsOnly runs first, so the master switch is the only difference from the other
            // tests.
            Plugin.TrapdoorEnabled.Value = false;
            SandSpiderAI spider = Round.SpawnSpider(Round.Outdoors);
            // Ten seconds in 0.1 s steps is enough for a trapdoor spider to start heading for a
            // site. Here not even the log may mention a trapdoor.
            Engine.Run(10f, 0.1f);
            Assert.False(Trapdoor.Applies(spider));
            Assert.Null(Trapdoor.Get(spider, false));
            Assert.False(Logged("Trapdoor"));
        }

        [Fact]
        public void GripStartsAtTrapdoorGripStartAndMashingBreaksFree()
        {
            Plugin.TrapdoorGripStart.Value = 0.6f;
            SandSpiderAI spider = Gripped();
            Assert.True(Logged("Trapdoor grip: the spider has hold of player 0 (you: mash E)."));
            // One frame is drawn so the struggle prompt and its bar show up in Engine.Drawn.
            Engine.Frame(0.05f);
            Assert.Contains(Engine.Drawn, d => d.Text == "STRUGGLE! Mash [E]");
            // The bar fill is the last 16-pixel-high texture drawn. Its width over 30% of the
            // screen width is the fraction shown. With a 0.6 grip start the expected 0.37 to 0.4
            // is just under 1 − 0.6.
            GuiDraw fill = Engine.Drawn.Last(d => d.Kind == "DrawTexture" && d.Rect.height == 16f);
            Assert.InRange(fill.Rect.width / (Screen.width * 0.3f), 0.37f, 0.4f);
            // Up to 12 taps of E, 0.05 s apart. The loop stops once the grip ends, so no taps fall
            // on a later state.
            for (int i = 0; i < 12 && TrapdoorGrip.Gripping(spider); i++)
                Tap(Key.E, 0.05f);
            Assert.True(Logged("Trapdoor grip on player 0 ended: they broke free"));
            Assert.True(Logged("player 0 broke free; it sinks back"));
            Assert.False(Cocoon.IsCocooned(Me));
        }

        [Fact]
        public void FullGripDragsTheVictimUnderToABuriedCocoonWithItsDigSpotMarked()
        {
            SandSpiderAI spider = Gripped();
            // The grip is left to fill up, which should drag the host under within 5 s.
            Assert.True(RunUntil(() => Logged("ended: dragged under"), 5f));
            Assert.True(RunUntil(() => Logged("its victim is buried"), 15f));
            CocoonState st = Cocoon.ActiveStates[0];
            Assert.True(st.Buried);
            // The dig spot must be at the burrow's home, and the spider must still sit at trapdoor
            // depth.
            Assert.True(Vector3.Distance(st.DigSpot, Home(spider)) < 0.5f);
            Assert.NotNull(st.Marker);
            Assert.Equal(Plugin.TrapdoorDepth.Value, Trapdoor.DepthOf(spider), 2);
        }

        [Fact]
        public void TeammateDigsTheVictimOutAtTheDigSpotForDigOutSecondsWithTheShovelShare()
        {
            Plugin.DigOutSeconds.Value = 4f;
            PlayerControllerB mate = TeammateBuried(out SandSpiderAI spider);
            // ActiveStates is indexed by player id, so entry 1 is the teammate. The host stands 1
            // m from that dig spot.
            Round.MovePlayer(Me, Cocoon.ActiveStates[1].DigSpot + new Vector3(1f, 0f, 0f));
            Round.GiveItem(Me, "Shovel");
            Keyboard.current.Press(Key.E);
            // After 1.7 s of holding E on a 4 s dig the teammate is still cocooned. The tip must
            // show progress and name the shovel.
            Engine.Run(1.7f, 0.05f);
            Assert.True(Cocoon.IsCocooned(mate));
            Assert.StartsWith("Digging them out... ", Me.cursorTip.text);
            Assert.Contains("(shovel)", Me.cursorTip.text);
            // E is held 2.3 s in all and then released, well short of 4 s, yet the cut-down is
            // still expected. The shovel's share must therefore shorten the dig.
            Engine.Run(0.6f, 0.05f);
            Keyboard.current.Release(Key.E);
            Engine.Run(1f, 0.05f);
            Assert.True(Logged("Cutting down player 1"));
            Assert.False(Cocoon.IsCocooned(mate));
        }

        [Fact]
        public void BuriedVictimIsLetGoAfterTrapdoorReleaseSecondsAndNeverAtZero()
        {
            // A 120 s hang keeps the hang timer from freeing the victim during this test.
            Plugin.HangSeconds.Value = 120f;
            PlayerControllerB mate = TeammateBuried(out SandSpiderAI spider);
            // At the release setting in force before the change below, six seconds after the
            // burial still lets no one go.
            Engine.Run(6f, 0.1f);
            Assert.True(Cocoon.IsCocooned(mate));
            // The 10 s release is set about 6 s after the burial. The victim is still held 1.5 s
            // later, and the let-go must be logged within 3 s after that.
            Plugin.TrapdoorReleaseSeconds.Value = 10f;
            Engine.Run(1.5f, 0.1f);
            Assert.True(Cocoon.IsCocooned(mate));
            Assert.True(RunUntil(() => Logged("lets its buried victim (player 1) go after 10 s"), 3f));
            Engine.Run(2f, 0.1f);
            Assert.False(Cocoon.IsCocooned(mate));
        }

        [Fact]
        public void HittingOrStunningTheGrippingSpiderMakesItLetGo()
        {
            SandSpiderAI spider = Gripped();
            // With stun-lets-go off, a stun alone must leave the grip in place.
            Plugin.TrapdoorStunLetsGo.Value = false;
            spider.SetEnemyStunned(true);
            Engine.Run(0.3f, 0.05f);
            Assert.True(TrapdoorGrip.Gripping(spider));
            // A hit always breaks the grip, whatever that setting is.
            spider.HitEnemy(1, Me, true, -1);
            Assert.True(RunUntil(() => !TrapdoorGrip.Gripping(spider), 0.5f));
            Assert.True(Logged("hit while gripping player 0; it lets go"));
            Assert.True(Logged("ended: the spider let go"));

            // 20 m away is far from the lines. Twelve seconds lets the spider dig in again before
            // the host walks back for a second grip.
            Round.MovePlayer(Me, Home(spider) + new Vector3(20f, 0f, 0f));
            Engine.Run(12f, 0.1f);
            Plugin.TrapdoorStunLetsGo.Value = true;
            Round.MovePlayer(Me, Home(spider) + new Vector3(2.5f, 0f, 0f));
            Assert.True(RunUntil(() => TrapdoorGrip.Gripping(spider), 1f));
            // With stun-lets-go on, a stun now ends the grip, and the host is not cocooned.
            spider.SetEnemyStunned(true);
            Assert.True(RunUntil(() => !TrapdoorGrip.Gripping(spider), 0.5f));
            Assert.True(Logged("stunned while gripping player 0; it lets go"));
            Assert.False(Cocoon.IsCocooned(Me));
        }

        [Fact]
        public void PeekLiftsTheLidACrackWhileAPlayerIsNearButOffTheLines()
        {
            SandSpiderAI spider = DugIn();
            Transform lid = Burrow(spider, "LidHinge");
            // Six metres away is near enough to peek at but off the trip lines.
            Round.MovePlayer(Me, Home(spider) + new Vector3(6f, 0f, 0f));
            // The widest the lid opens in 300 frames of 0.05 s.
            float Widest()
            {
                float most = 0f;
                for (int i = 0; i < 300; i++)
                {
                    Engine.Frame(0.05f);
                    // localEulerAngles.x wraps, so a lid raised 10 degrees (x = -10) reads 350,
                    // and 360 − 350 gives 10. Any reading that would give 180 or more counts as 0.
                    most = Mathf.Max(most, 360f - lid.localEulerAngles.x < 180f ? 360f - lid.localEulerAngles.x : 0f);
                }
                return most;
            }
            float widest = Widest();
            // The lid must open at least 1 degree but no more than 60, and no grip may start.
            Assert.InRange(widest, 1f, 60f);
            Assert.False(TrapdoorGrip.Gripping(spider));

            // With peeking off, the lid must stay within 0.5 degrees of closed.
            Plugin.TrapdoorPeek.Value = false;
            widest = Widest();
            Assert.True(widest < 0.5f, "lid at " + widest);
        }

        [Fact]
        public void MaskedOnTheLinesIsDraggedUnderAndGone()
        {
            SandSpiderAI spider = DugIn();
            // The Masked is spawned 2 m from the home, on the lines.
            MaskedPlayerEnemy masked = Round.SpawnMasked(Home(spider) + new Vector3(2f, 0f, 0f), true);
            Assert.True(RunUntil(() => Logged("Trapdoor spider: dragged the Masked under; it is gone."), 15f));
            // Unity's == reports the destroyed Masked as null, and the spider must return to
            // trapdoor depth.
            Assert.True(masked == null);
            Assert.Equal(Plugin.TrapdoorDepth.Value, Trapdoor.DepthOf(spider), 2);
        }

        [Fact]
        public void MinimumPerMoonSpidersAreDugInAtTheirSpotsAfterLanding()
        {
            TrapdoorsOnly();
            Plugin.TrapdoorMinimumPerMoon.Value = 2;
            // The level is loaded only after the minimum is set, so landing places two guaranteed
            // spiders.
            Round.LoadLevel();
            Engine.Run(1.5f, 0.05f);
            Assert.Equal(2, Log.Count(l => l.Contains("Guaranteed trapdoor spider ") && l.Contains(" of 2 placed at ")));
            // IsForced keeps only the guaranteed spiders, so ordinary spawns are not counted.
            Trapdoor.TD[] placed = Trapdoor.AllStates().Where(td => TrapdoorMinimum.IsForced(td.Spider)).ToArray();
            Assert.Equal(2, placed.Length);
            Assert.All(placed, td => Assert.Equal(Plugin.TrapdoorDepth.Value, td.Depth, 2));
            Assert.Equal(2, Log.Count(l => l.Contains("Trapdoor spider: placed dug in at its burrow")));
        }

        [Fact]
        public void OwnersDepthReachesTheSpiderOnAClient()
        {
            // A second player gives the host a client to send depth messages to.
            Round.AddPlayer(1, Round.Indoors + new Vector3(0f, 0f, 5f));
            SandSpiderAI spider = DugIn();
            Engine.Run(0.2f, 0.05f);
            // The host's last depth message is kept for delivering on the client.
            OutboxMessage sent = Round.Net.CustomMessagingManager.TakeOutbox().FindLast(m => m.Name == DepthSync.Name);
            Assert.NotNull(sent);

            ulong id = spider.NetworkObjectId;
            OnClient(spider.NetworkObject, () =>
            {
                // Dropping the client's record first shows that one delivery alone creates it with
                // the owner's target depth.
                Trapdoor.Remote.Remove(id);
                Assert.True(Round.Net.CustomMessagingManager.Deliver(sent));
                Assert.Equal(Plugin.TrapdoorDepth.Value, Trapdoor.Remote[id].Target, 2);
                // Ten more deliveries and frames let the client's shown depth reach the target,
                // checked to one decimal.
                for (int i = 0; i < 10; i++)
                {
                    Round.Net.CustomMessagingManager.Deliver(sent);
                    Engine.Frame(0.05f);
                }
                Assert.Equal(Plugin.TrapdoorDepth.Value, Trapdoor.DepthOf(spider), 1);
                Assert.Equal(-Plugin.TrapdoorDepth.Value, spider.meshContainer.position.y - spider.transform.position.y, 1);
            });
        }

        // A spider that client 1 owns: its depth goes to the host, which hands it on to client 2.
        [Fact]
        public void ClientOwnersDepthGoesThroughTheHost()
        {
            Round.AddPlayer(1, Round.Indoors + new Vector3(0f, 0f, 5f));
            Round.AddPlayer(2, Round.Indoors + new Vector3(0f, 0f, 7f));
            SandSpiderAI spider = DugIn();
            Engine.Run(0.2f, 0.05f);
            byte[] depth = Round.Net.CustomMessagingManager.TakeOutbox().FindLast(m => m.Name == DepthSync.Name).Data;
            ulong id = spider.NetworkObjectId;
            // Client 1 now owns the spider, and its depth message reaches the host from client 1.
            spider.NetworkObject.ChangeOwnership(1);
            Trapdoor.Remote.Remove(id);
            Assert.True(Round.Net.CustomMessagingManager.Receive(DepthSync.Name, 1, depth));
            // The host must hand it on in one message addressed to clients 1 and 2.
            Assert.Equal(new ulong[] { 1, 2 }, Round.Net.CustomMessagingManager.TakeOutbox().Single(m => m.Name == DepthSync.Name).Targets);
            Assert.Equal(Plugin.TrapdoorDepth.Value, Trapdoor.Remote[id].Target, 2);

            // Run as client 1, the owner's own depth messages must go only to the server.
            OnClient(spider.NetworkObject, () =>
            {
                Engine.Run(0.2f, 0.05f);
                OutboxMessage sent = Round.Net.CustomMessagingManager.TakeOutbox().FindLast(m => m.Name == DepthSync.Name);
                Assert.Equal(new[] { NetworkManager.ServerClientId }, sent.Targets);
            }, 1);
        }

        // A spider that was indoors first has a ceiling state of height 0; that must not send a
        // zero after its trapdoor depth.
        [Fact]
        public void SpiderFromIndoorsKeepsSendingItsDepth()
        {
            TrapdoorsOnly();
            Round.AddPlayer(1, Round.Indoors + new Vector3(0f, 0f, 5f));
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(3f, 0f, 0f));
            Engine.Run(1f, 0.05f);
            // Time indoors must leave a ceiling state on the spider before it is warped outdoors.
            Assert.NotNull(Ceiling.Get(spider, false));
            spider.agent.Warp(Round.Outdoors);
            Assert.True(RunUntil(() => Logged("Trapdoor spider: dug in, waiting under its lid."), 40f));
            Engine.Run(0.2f, 0.05f);
            byte[] depth = Round.Net.CustomMessagingManager.TakeOutbox().FindLast(m => m.Name == DepthSync.Name).Data;
            // Fed back in as from id 0, the host's last message must still carry the trapdoor
            // depth and not the ceiling state's zero.
            Round.Net.CustomMessagingManager.Receive(DepthSync.Name, 0, depth);
            Assert.Equal(Plugin.TrapdoorDepth.Value, Trapdoor.Remote[spider.NetworkObjectId].Target, 2);
        }

        // ---- the buried dead and round end ------------------------------------------------------

        // Whoever dies buried is brought up at the dig spot, on their own game and on the others.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BuriedVictimWhoDiesLiesAtTheSurfaceByTheDigSpot(bool own)
        {
            // With a 3 s hang and no hanging of the dead, a buried victim dies soon and is laid
            // down rather than left hanging.
            Plugin.DeadStayHanging.Value = false;
            Plugin.HangSeconds.Value = 3f;
            PlayerControllerB victim = Me;
            if (own)
                Gripped();
            else
                victim = TeammateBuried(out _);
            Assert.True(RunUntil(() => Logged("its victim is buried"), 15f));
            // ActiveStates is indexed by the victim's client id.
            CocoonState st = Cocoon.ActiveStates[(int)victim.playerClientId];
            if (!own)
            {
                // Their death as their own game sends it, from 1.32 m under the cocoon's hip.
                Round.MovePlayer(victim, st.StandIn.bodyParts[5].transform.position - Vector3.up * 1.32f);
                victim.KillPlayer(Vector3.zero, true, CauseOfDeath.Suffocation);
            }
            Assert.True(RunUntil(() => victim.isPlayerDead, 5f));
            Engine.Run(1f, 0.05f);
            // Laid on the ground there: the hip about 1 m up, not 2 m down.
            Assert.True(Vector3.Distance(victim.deadBody.bodyParts[5].transform.position, st.DigSpot + Vector3.up) < 0.5f);
        }

        [Fact]
        public void RoundEndLeavesNoBurrowOrTrapdoorState()
        {
            DugIn();
            Round.EndRound();
            Engine.Frame(0.05f);
            // Ending the round must leave no trapdoor state and no burrow object.
            Assert.Empty(Trapdoor.AllStates());
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "HungToDry_TrapdoorBurrow");
        }

        // A teammate's game that never answers: the host's grip times out after 25 s.
        [Fact]
        public void GripThatLastsTooLongNamesItsVictimAndKeepsTheirCoolDown()
        {
            SandSpiderAI spider = DugIn();
            Round.AddPlayer(1, Home(spider) + new Vector3(2.5f, 0f, 0f));
            // Player 1's game never answers, so the grip is only ended by the host's timeout,
            // which is waited for up to 27 s.
            Assert.True(RunUntil(() => Logged("the grip on player 1 lasted too long"), 27f));
            // Dug in again and past the grace, but the let-go's 6 s keep the teammate off its lines.
            Engine.Run(5.5f, 0.05f);
            Assert.False(TrapdoorGrip.Gripping(spider));
        }

        // ---- the files shipped next to the plug-in ----------------------------------------------

        private static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        /// <summary>
        /// Resets private static fields by name: bool fields to false and any other field to null,
        /// so the next use reads the files again. A wrong name makes GetField return null and the
        /// call throw.
        /// </summary>
        private static void Forget(Type type, params string[] fields)
        {
            foreach (string f in fields)
            {
                FieldInfo fi = type.GetField(f, BindingFlags.Static | BindingFlags.NonPublic);
                fi.SetValue(null, fi.FieldType == typeof(bool) ? (object)false : null);
            }
        }

        [Fact]
        public void BurrowIsBuiltFromTheModelFile()
        {
            SandSpiderAI spider = DugIn();
            // With the model file present, the burrow is built from it and has a Tunnel part.
            Assert.True(Logged(" from the model (lid:"));
            Assert.NotNull(Burrow(spider, "Tunnel"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BurrowIsMadeInCodeWhenTheModelIsOffOrItsFileMissing(bool missing)
        {
            string file = Path.Combine(Dir, BurrowModel.FileName);
            // missing=true turns the model on but moves its file away. missing=false keeps the
            // file but turns the model off. Both cases must build the burrow in code, with no
            // Tunnel.
            Plugin.TrapdoorBurrowModel.Value = missing;
            if (missing)
                File.Move(file, file + ".away");
            try
            {
                // The cached fields are cleared before and after the test, so neither the other
                // case nor later tests see a stale model.
                Forget(typeof(BurrowModel), "tried", "parts");
                SandSpiderAI spider = DugIn();
                Assert.True(Logged(" in code (lid:"));
                Assert.Equal(missing, Logged("Trapdoor burrow model: no trapdoor_burrow.obj next to the mod"));
                Assert.DoesNotContain(Burrow(spider).GetComponentsInChildren<Transform>(), t => t.name == "Tunnel");
            }
            finally
            {
                // The file is moved back before the final reset, so later tests load the real
                // model again.
                if (missing)
                    File.Move(file + ".away", file);
                Forget(typeof(BurrowModel), "tried", "parts");
            }
        }

        [Fact]
        public void ShippedSpotsFileIsReadAndTheSpiderDigsAtItsSpot()
        {
            string file = Path.Combine(Dir, BurrowSpots.ShippedName);
            // The original text is kept so the shipped file can be written back unchanged.
            string kept = File.ReadAllText(file);
            // One spot is added for the current level at x 60, y 0, z -20, in the semicolon format
            // the spot file uses.
            File.AppendAllText(file, StandInRound.Level.sceneName + ";60;0;-20\n");
            try
            {
                // The cached shipped spots are cleared so the edited file is read on the next use.
                Forget(typeof(BurrowSpots), "shipped");
                SandSpiderAI spider = DugIn();
                Assert.True(Logged("Burrow spots: 1 hand-picked spot(s) on 1 moon(s) shipped with the mod"));
                Assert.True(Logged("Trapdoor spider: heading to a hand-picked burrow spot"));
                // The spider's home must be within 1.5 m of the added spot.
                Assert.True(Vector3.Distance(Home(spider), new Vector3(60f, 0f, -20f)) < 1.5f);
            }
            finally
            {
                // The file is restored and the cache cleared again, so the added spot does not
                // reach later tests.
                File.WriteAllText(file, kept);
                Forget(typeof(BurrowSpots), "shipped");
            }
        }
    }
}
