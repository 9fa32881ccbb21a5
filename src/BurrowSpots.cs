/*
 * Keeps per-moon lists of burrow positions, keyed by level scene name and read from two files: a
 * shipped one next to the assembly and a user one in the BepInEx config folder. Spider code picks
 * a free spot from them. Load reads both files once, lazily, and ForCurrentMoon prefers the user
 * list over the shipped one for the current moon. MarkHere and RemoveNearest edit only the user
 * dictionary, rewrite the whole user file through Save, and reset markersFor so the next Tick
 * rebuilds the debug markers. Tick owns the marker objects and their shared material.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace SpiderCocoon;

/// <summary>
/// Fixed, hand-picked burrow spots per moon. The shipped file sits next to the mod; a file
/// <c>Landevia.HungToDry.TrapdoorSpots.txt</c> in BepInEx/config using the same
/// <c>SceneName;x;y;z</c> lines (or spots marked in game) takes precedence for its moons.
/// </summary>
internal static class BurrowSpots
{
    internal const string ShippedName = "trapdoor_spots.txt";
    internal const string UserName = "Landevia.HungToDry.TrapdoorSpots.txt";
    /// <summary>
    /// Both dictionaries are null until Load runs, and Load checks only shipped, so every entry
    /// point calls Load before reading user.
    /// </summary>
    private static Dictionary<string, List<Vector3>> shipped;
    private static Dictionary<string, List<Vector3>> user;
    private static readonly List<GameObject> markers = new List<GameObject>();
    private static Material markMat;
    /// <summary>
    /// Scene key the current markers were built for. Null means no markers are wanted or a rebuild
    /// is due; "error" never equals a wanted key, so the next Tick clears and tries again.
    /// </summary>
    private static string markersFor = null;

    private static string ShippedPath() => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), ShippedName);
    private static string UserPath() => Path.Combine(Paths.ConfigPath, UserName);

    /// <summary>
    /// A missing file gives an empty dictionary, and an exception keeps the spots parsed before it.
    /// For example, "Level1;12.5;-3;40" adds (12.5, -3, 40) under "Level1".
    /// </summary>
    private static Dictionary<string, List<Vector3>> Read(string path)
    {
        var d = new Dictionary<string, List<Vector3>>();
        try
        {
            if (!File.Exists(path))
                return d;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                string[] parts = line.Split(';');
                // Fields after the fourth are ignored, and a line with any unparsable coordinate
                // is dropped whole.
                if (parts.Length < 4)
                    continue;
                if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                    !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                    !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    continue;
                if (!d.TryGetValue(parts[0], out List<Vector3> list))
                {
                    list = new List<Vector3>();
                    d[parts[0]] = list;
                }
                // A repeated line adds a second copy of the same spot.
                list.Add(new Vector3(x, y, z));
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Burrow spots: could not read {path}: {e.Message}");
        }
        return d;
    }

    private static void Load()
    {
        if (shipped != null)
            return;
        // Read never returns null, so once these run Load returns early forever.
        shipped = Read(ShippedPath());
        user = Read(UserPath());
        int total = 0; int yours = 0;
        foreach (var kv in shipped) total += kv.Value.Count;
        foreach (var kv in user) yours += kv.Value.Count;
        Plugin.Log.LogInfo($"Burrow spots: {total} hand-picked spot(s) on {shipped.Count} moon(s) shipped with the mod, {yours} of your own on {user.Count} moon(s).");
    }

    private static void Save()
    {
        try
        {
            // Only the user dictionary is written, overwriting the file; Read skips the header as
            // a comment. Coordinates are rounded to two decimals, so a reloaded spot can move up
            // to 0.005 on each axis.
            var lines = new List<string> { "# Hung to Dry: hand-picked trapdoor burrow spots (SceneName;x;y;z). Mark/remove them in game with the testing keys." };
            foreach (var kv in user)
                foreach (Vector3 v in kv.Value)
                    lines.Add(kv.Key + ";" + v.x.ToString("0.00", CultureInfo.InvariantCulture) + ";" + v.y.ToString("0.00", CultureInfo.InvariantCulture) + ";" + v.z.ToString("0.00", CultureInfo.InvariantCulture));
            File.WriteAllLines(UserPath(), lines.ToArray());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Burrow spots: could not save: {e.Message}");
        }
    }

    /// <summary>Stable key for the current moon (its scene name); null outside a level.</summary>
    internal static string MoonKey()
    {
        StartOfRound s = StartOfRound.Instance;
        return s != null && s.currentLevel != null ? s.currentLevel.sceneName : null;
    }

    /// <summary>
    /// The spots for the current moon: the user file's when it has any, else the shipped
    /// file's; a moon with no spots returns null.
    /// </summary>
    internal static List<Vector3> ForCurrentMoon()
    {
        Load();
        string moon = MoonKey();
        if (moon == null)
            return null;
        // An empty user list, for example after removing every spot, falls through to the shipped
        // spots.
        if (user.TryGetValue(moon, out List<Vector3> u) && u.Count > 0)
            return u;
        if (shipped.TryGetValue(moon, out List<Vector3> s) && s.Count > 0)
            return s;
        return null;
    }

    /// <summary>
    /// First usable spot, chosen at random so two spiders do not pick the same one: on the nav
    /// mesh and not taken by another burrowed spider.
    /// </summary>
    internal static bool PickFree(SandSpiderAI s, List<Vector3> spots, out Vector3 spot)
    {
        spot = Vector3.zero;
        // Shuffles a copy (Fisher–Yates), leaving the shared list's order untouched; candidates
        // are then tried in that random order and the first that passes wins.
        var order = new List<Vector3>(spots);
        for (int k = order.Count - 1; k > 0; k--)
        {
            int j = UnityEngine.Random.Range(0, k + 1);
            Vector3 tmp = order[k]; order[k] = order[j]; order[j] = tmp;
        }
        foreach (Vector3 cand in order)
        {
            if (BurrowSite.Crowded(cand, s))
                continue;
            // The candidate is snapped to the nav mesh within 2 m, and SetDestinationToPosition
            // must also return true for this candidate to be taken.
            if (NavMesh.SamplePosition(cand, out NavMeshHit hit, 2f, NavMesh.AllAreas) && s.SetDestinationToPosition(hit.position, true))
            {
                // The returned spot is the snapped nav-mesh point, not the listed coordinates.
                spot = hit.position;
                return true;
            }
        }
        // Reached with spot at zero when the list is empty or every candidate failed.
        return false;
    }

    /// <summary>Add the spot the local player is standing on.</summary>
    internal static void MarkHere()
    {
        Load();
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        string moon = MoonKey();
        // MoonKey is non-null only when StartOfRound.Instance exists, so the short-circuit
        // protects the inShipPhase read.
        if (me == null || moon == null || StartOfRound.Instance.inShipPhase || me.isPlayerDead)
        {
            Tip("Land on a moon first.");
            return;
        }
        if (me.isInsideFactory || me.isInHangarShipRoom)
        {
            Tip("Burrow spots go outdoors, not inside the facility or the ship.");
            return;
        }
        // The stored spot is the nav-mesh point within 1.5 m, not the player's raw position.
        if (!NavMesh.SamplePosition(me.transform.position, out NavMeshHit hit, 1.5f, NavMesh.AllAreas))
        {
            Tip("Not walkable ground here (no nav mesh): a spider could not get here.");
            return;
        }
        // The first edit on a moon copies its shipped spots into the user list. Because a
        // non-empty user list replaces the shipped one, this keeps the shipped spots in play.
        if (!user.TryGetValue(moon, out List<Vector3> list))
        {
            // Start from the shipped spots of this moon, mark freely from there.
            list = new List<Vector3>();
            if (shipped.TryGetValue(moon, out List<Vector3> s))
                list.AddRange(s);
            user[moon] = list;
        }
        foreach (Vector3 v in list)
        {
            // Horizontal distance only, compared squared: 4 is 2 m squared, so a spot directly
            // above or below still counts as too close.
            if (new Vector2(v.x - hit.position.x, v.z - hit.position.z).sqrMagnitude < 4f)
            {
                Tip("There is already a spot within 2 m.");
                return;
            }
        }
        list.Add(hit.position);
        Save();
        // Forces Tick to rebuild the markers so the new spot shows.
        markersFor = null; // refresh markers
        Plugin.Log.LogInfo($"Burrow spots: marked a spot on {moon} at {hit.position.ToString("F2")} ({list.Count} on this moon).");
        Tip($"Burrow spot {list.Count} marked on this moon.");
    }

    /// <summary>Remove the marked spot nearest the player.</summary>
    internal static void RemoveNearest()
    {
        Load();
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        string moon = MoonKey();
        if (me == null || moon == null)
            return;
        if (!user.TryGetValue(moon, out List<Vector3> list))
        {
            if (!(shipped.TryGetValue(moon, out List<Vector3> s) && s.Count > 0))
            {
                Tip("No spots on this moon.");
                return;
            }
            list = new List<Vector3>(s); // start editing from the shipped spots
            user[moon] = list;
        }
        int best = -1;
        // Squared 3D distance, height included; a spot exactly 4 m away is not picked because the
        // test is strict.
        float bd = 16f; // 4 m
        for (int k = 0; k < list.Count; k++)
        {
            float d = (list[k] - me.transform.position).sqrMagnitude;
            if (d < bd) { bd = d; best = k; }
        }
        if (best < 0)
        {
            Tip("No spot within 4 m.");
            return;
        }
        Vector3 removed = list[best];
        list.RemoveAt(best);
        Save();
        markersFor = null;
        Plugin.Log.LogInfo($"Burrow spots: removed the spot at {removed.ToString("F2")} on {moon} ({list.Count} left on this moon).");
        Tip($"Burrow spot removed ({list.Count} left on this moon).");
    }

    private static void Tip(string body)
    {
        // HUD errors are swallowed so a failed tip never interrupts marking or removing.
        try
        {
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Burrow spots", body, false, false, "LC_Tip1");
        }
        catch (Exception) { }
    }

    /// <summary>Draw a marker at each spot of the current moon (only with the debug spawn option on).</summary>
    internal static void Tick()
    {
        try
        {
            // Markers are wanted only with the debug spawn option on and the ship landed outside
            // the ship phase; otherwise wanted is null and any markers are cleared.
            string wanted = Plugin.EnableDebugSpawn.Value && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase && StartOfRound.Instance.shipHasLanded
                ? MoonKey() : null;
            if (wanted == markersFor)
            {
                // A marker the game destroyed rebuilds the set.
                if (wanted == null || markers.Count == 0 || markers[0] != null)
                    return;
            }
            Clear();
            // Set before the early returns, so a moon without spots or a missing shader is not
            // retried until the key changes.
            markersFor = wanted;
            if (wanted == null)
                return;
            List<Vector3> spots = ForCurrentMoon();
            if (spots == null)
                return;
            if (markMat == null)
            {
                // The material is created once and shared by every marker across moons.
                Shader sh = Shader.Find("HDRP/Unlit");
                if (sh == null)
                    return;
                markMat = new Material(sh);
                var col = new Color(0.2f, 1f, 0.3f, 1f);
                // The HDRP unlit colour property and the generic colour are both set, so the tint
                // applies whichever one the shader reads.
                if (markMat.HasProperty("_UnlitColor"))
                    markMat.SetColor("_UnlitColor", col);
                markMat.color = col;
            }
            for (int k = 0; k < spots.Count; k++)
            {
                // A flat 2.1 m green square at the spot with a 150 m tower.
                var m = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The collider is removed so markers take no part in physics.
                UnityEngine.Object.Destroy(m.GetComponent<Collider>());
                m.name = "HungToDry_BurrowSpot_" + (k + 1);
                m.transform.position = spots[k] + Vector3.up * 0.03f;
                m.transform.localScale = new Vector3(2.1f, 0.02f, 2.1f);
                m.GetComponent<Renderer>().sharedMaterial = markMat;
                // Tower: a 150 m tall, 0.4 m wide beam rising from the pad; while flying it is
                // a bright green line from the sky down to the burrow spot.
                var beam = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(beam.GetComponent<Collider>());
                beam.transform.SetParent(m.transform, false);
                // Local values multiply the pad's scale: 0.1904762 × 2.1 ≈ 0.4 m wide and 7500 ×
                // 0.02 = 150 m tall. A local y of 3750 × 0.02 = 75 m centres the beam at half its
                // height, so it starts at the pad.
                beam.transform.localScale = new Vector3(0.1904762f, 7500f, 0.1904762f);
                beam.transform.localPosition = new Vector3(0f, 3750f, 0f);
                beam.GetComponent<Renderer>().sharedMaterial = markMat;
                markers.Add(m);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Burrow spots: markers failed: {e.Message}");
            markersFor = "error";
        }
    }

    /// <summary>
    /// Destroys surviving markers and empties the list, so the next build starts fresh.
    /// </summary>
    private static void Clear()
    {
        foreach (var m in markers)
            if (m != null)
                UnityEngine.Object.Destroy(m);
        markers.Clear();
    }
}
