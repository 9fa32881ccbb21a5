using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SpiderCocoon;

/// <summary>
/// Tracked state for one cocooned player.
/// </summary>
internal class CocoonState
    {
        public PlayerControllerB Player;
        public SandSpiderAI Spider;
        public bool Hung;
        public float StandInDeadline;
        public DeadBodyInfo StandIn;
        public List<Renderer> Renderers = new List<Renderer>();
        /// <summary>
        /// Parallel to Renderers: index i holds whether Renderers[i] was enabled. Both lists must
        /// grow and shrink together.
        /// </summary>
        public List<bool> WereEnabled = new List<bool>();
        public List<Collider> Colliders = new List<Collider>();
        /// <summary>
        /// Parallel to Colliders in the same way.
        /// </summary>
        public List<bool> ColliderWasEnabled = new List<bool>();

        /// <summary>
        /// -1 marks "not happened yet" for the timestamps that use it.
        /// </summary>
        public float LostSince = -1f;      // when the player first left the web
        public float StillSince = -1f;     // when the player stopped moving
        /// <summary>
        /// Starts at -100 so a drop counts as long past. At Time.time 5, any cooldown check sees
        /// 105 s elapsed.
        /// </summary>
        public float LastDropAt = -100f;   // last time a drop of this body was asked for or applied
        public float DropAppliedAt = -100f; // when the drop was actually observed after a drop attempt
        public float BeganAt;
        public float DeadSeenAt = -1f;     // when the raw death signal was first seen
        public bool DiagLogged;
        public Vector3 LastSpiderPos;

        /// <summary>
        /// Only meaningful once CamInitialized is set. Until then it holds the forward default.
        /// </summary>
        public Vector3 CamDir = Vector3.forward; // cached once, updated slowly, so the camera rotation is smooth
        public bool CamInitialized;
        /// <summary>
        /// Radians, like OrbitPitch, not degrees.
        /// </summary>
        public float OrbitYaw;   // extra turn around the cocoon that mouse-drag adds (radians)
        public float OrbitPitch; // extra lift over / under the cocoon (radians)
        /// <summary>
        /// 1 means no zoom. 2 doubles the base value it multiplies.
        /// </summary>
        public float ZoomMul = 1f; // camera zoom multiplier
        public float HungAt;     // Time.time when hung
        public float ExtraSeconds; // grace added before standing-in application (gag bonus)
        public FlowermanAI Thief;  // a Bracken killed while softening makes off with the cocoon
        public HoarderBugAI BugThief; // same, if a Hoarding bug is in the fight
        public bool WasStolen;            // set when a thief flies it off: held until they drop it again
        public bool BrackenDropped; // set when a Bracken shakes the cocoon loose from its claws
        public EnemyAI Claim;             // bonus-monster damage claim on the cocoon
        /// <summary>
        /// Kept alongside Claim, so the two are set together.
        /// </summary>
        public int ClaimRank;             // rank matching the currently applied scareBonus
        public Transform BrackenDragPoint; // where the Bracken shows the cocoon while dragging
        public float BugCarryStart;  // first frame a Hoarding bug was seen active on the cocoon (carry timeout)
        public Transform BugCarryPoint; // the point the game's own case A tracks; refreshed from the bug's position every repoint frame
        public bool NoRegrab;            // the survivor left to finish alone: once enough lands, do not put them back up
        public bool WasSpooled;          // the body already counts as web-wrapped (a re-softened body has to gain on this)
        public bool CameraActive;        // SPACE toggled into the spider's own view
        public float SavedNearClip;
        public int MaskTypeId;           // id of the swapped-in mask model
        public Vector3 SavedLocalPos;
        public Quaternion SavedLocalRot;

        public bool ExtraWrapGiven;  // the stalled spider already got its one extra wrap for this carry
        public bool Dropped;         // set once we confirm the ragdoll has left the cocoon

        public bool RegrabActive;    // a periodic regrab of a loose body is working through its cycle
    public bool NoLiveSpider;        // this cocoon's spider was gone at hang: the bundle is an orphan on purpose

    public float StruggleProgress;

    public bool MaskTrap;            // the Masked spun on its arrival spot: it masked a dead likeness
    public bool MaskSprung;          // the copy can wake up (the disguise move)
    public bool Dormant;             // a living copy holding still until a player gets close
    public bool Buried;              // thrown into the mineshaft
    public bool Ghosted;             // the real player is still under the spider: one-way radar sight
    public Vector3 GhostFor;
    public Vector3 DigSpot;          // where the burial happened, for the sweep-by-sweep check

    public GameObject Marker;        // the disturbed-earth mound over a trapdoor victim's dig spot
    }
