/*
 * Turns a player into a bird while a bird session is active for that character, then turns it
 * back. Each frame LateUpdate checks whether the player should be a bird and calls Begin or End
 * when that changes. Begin clones a crow or seagull model, saves the body, capsule and eye state
 * and shrinks the capsule; End restores all of it. For the local player, Controls turns input into
 * takeoff, landing and sprint flags, and Motion consumes those flags to fly the rigidbody. The
 * landed state is written to the ZDO so remote copies show the right model, and a periodic probe
 * remembers where the human capsule fits.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HearthBird;

internal sealed class BirdForm : MonoBehaviour
{
    /// <summary>
    /// Bound once to the controller's private input gate; Controls combines its result with the
    /// open-GUI checks to decide whether sprint and jump presses count.
    /// </summary>
    static readonly System.Func<PlayerController, bool, bool> TakeInput = AccessTools.MethodDelegate<System.Func<PlayerController, bool, bool>>(AccessTools.Method(typeof(PlayerController), "TakeInput"));
    /// <summary>
    /// The local player writes this flag every LateUpdate. Remote copies read it with a default of
    /// true, so a missing value shows the landed model.
    /// </summary>
    static readonly int LandedKey = "HearthBird.bird.landed".GetStableHashCode();
    /// <summary>
    /// Refs into private movement fields. Motion and End write them to reset the fall tracking and
    /// ground timers.
    /// </summary>
    static readonly AccessTools.FieldRef<Character, float> GroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
    static readonly AccessTools.FieldRef<Character, float> JumpTimer = AccessTools.FieldRefAccess<Character, float>("m_jumpTimer");
    static readonly AccessTools.FieldRef<Character, float> FallTimer = AccessTools.FieldRefAccess<Character, float>("m_fallTimer");
    static readonly AccessTools.FieldRef<Character, float> AirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    static readonly AccessTools.FieldRef<Player, bool> Crouch = AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");

    Player player;
    Rigidbody body;
    CapsuleCollider capsule;
    /// <summary>
    /// Maps each hidden renderer to its forceRenderingOff value from before the bird form, so End
    /// can put back exactly what was there.
    /// </summary>
    readonly Dictionary<Renderer, bool> renderers = new();
    readonly Dictionary<Light, bool> lights = new();
    /// <summary>
    /// The human capsule's shape, saved by Begin. RestoreCapsule writes it back, and HumanFits uses
    /// it to test the full-size shape while the bird capsule is active.
    /// </summary>
    float oldRadius;
    float oldHeight;
    Vector3 oldCenter;
    int oldCapsuleDirection;
    /// <summary>
    /// These are upper limits only: Begin takes the smaller of each and the human value, so a
    /// smaller human capsule is never enlarged.
    /// </summary>
    const float BirdRadius = 0.22f;
    const float BirdHeight = 0.55f;
    /// <summary>
    /// The newest position where the human capsule fitted. It is refreshed by RememberClearPosition
    /// and is the first candidate on exit.
    /// </summary>
    Vector3 lastClearPosition;
    Vector3 entryPosition;
    Vector3 lastClearanceProbe;
    /// <summary>
    /// Holds the next time a clearance probe may run, which paces probes at ClearanceInterval.
    /// </summary>
    float nextClearanceProbe;
    const float ClearanceInterval = 0.5f;
    /// <summary>
    /// Allocated only for the local player, the only path that reaches HumanFits; it is reused
    /// across sessions.
    /// </summary>
    Collider[] clearanceHits;
    GameObject modelRoot;
    GameObject flyingModel;
    GameObject landedModel;
    bool active;
    bool flying;
    bool takeoff;
    bool landing;
    bool sprinting;
    bool oldGravity;
    CollisionDetectionMode oldCollision;
    Vector3 oldEye;
    /// <summary>
    /// The Time.time of the last launch. Motion measures its climb and landing grace windows from
    /// it.
    /// </summary>
    float launchedAt;
    float nextRenderScan;
    /// <summary>
    /// Set after a swept landing to hold off the walked-off-an-edge relaunch for a quarter second.
    /// </summary>
    float settlingUntil;
    Vector3 direction;
    float airspeed;
    HearthBird.Core.BirdSprint sprintInput;
    HearthBird.Core.BirdJump jumpInput;
    PlayerController controller;

    internal bool InFlight => active && flying;
    internal bool IsSprinting => sprinting;
    internal void PrepareTakeoffInput(bool confirmationHeld) => jumpInput.Arm(confirmationHeld);
    /// <summary>
    /// Evaluates to false when the plugin or its bird registry is not yet available.
    /// </summary>
    internal static bool IsActive(Character c) => Plugin.Instance?.Birds?.IsBird(c) ?? false;
    internal static BirdForm For(Player p)
    {
        var form = p.GetComponent<BirdForm>();
        // Returns the existing component if there is one, so a player never gets a second
        // BirdForm.
        return form ? form : p.gameObject.AddComponent<BirdForm>();
    }

    static RandomFlyingBird Prefab()
    {
        // Use the first crow or seagull prefab that carries a flying model
        // and either a single model or a separate landed model.
        if (!ZNetScene.instance) return null;
        foreach (var name in new[] { "Crow", "Seagal" })
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab && prefab.TryGetComponent(out RandomFlyingBird bird) && bird.m_flyingModel &&
                (bird.m_singleModel || bird.m_landedModel)) return bird;
        }
        return null;
    }
    internal static bool HasModel() => Prefab() != null;
    void Awake()
    {
        player = GetComponent<Player>();
        body = GetComponent<Rigidbody>();
        capsule = player.GetCollider();
        controller = GetComponent<PlayerController>();
    }
    GameObject CloneVisual(GameObject source)
    {
        // The clone lands under the inactive modelRoot. Its components therefore never wake up
        // before they are destroyed below.
        var visual = Instantiate(source, modelRoot.transform, false);
        // Keep only the visual parts: strip all behaviours, colliders,
        // rigidbodies and sounds from the copy.
        foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(behaviour);
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
        foreach (var rigidbody in visual.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rigidbody);
        foreach (var audio in visual.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(audio);
        visual.SetActive(true);
        return visual;
    }
    /// <summary>
    /// Returns false without touching any state when no usable prefab, rigidbody or capsule exists.
    /// After that point, active is set only once a renderer is confirmed.
    /// </summary>
    bool Begin()
    {
        var prefab = Prefab();
        if (!prefab || !body || !capsule) return false;
        modelRoot = new GameObject("HearthBird Bird Visual");
        // The root is deactivated before cloning so the copied bird behaviours do not run while
        // they are being stripped.
        modelRoot.SetActive(false);
        modelRoot.transform.SetParent(player.transform, false);
        flyingModel = CloneVisual(prefab.m_flyingModel);
        // For a single-model bird both fields point to one clone; LateUpdate then skips the show
        // and hide swap.
        landedModel = prefab.m_singleModel ? flyingModel : CloneVisual(prefab.m_landedModel);
        if (modelRoot.GetComponentsInChildren<Renderer>(true).Length == 0)
        {
            // Without any renderer there is nothing to show; keep the human form.
            Destroy(modelRoot);
            modelRoot = null;
            return false;
        }
        // All state is captured before anything is changed, because End restores from these
        // fields.
        oldGravity = body.useGravity;
        oldCollision = body.collisionDetectionMode;
        oldEye = player.m_eye.localPosition;
        oldRadius = capsule.radius;
        oldHeight = capsule.height;
        oldCenter = capsule.center;
        oldCapsuleDirection = capsule.direction;
        // All three anchors start at the entry point, so an exit before any probe still has a
        // position to fall back to.
        lastClearPosition = entryPosition = lastClearanceProbe = body.position;
        nextClearanceProbe = Time.time + ClearanceInterval;
        if (player == Player.m_localPlayer) clearanceHits ??= new Collider[32];
        active = true;
        // A player who becomes a bird while airborne starts flying at once at takeoff speed; one
        // on the ground starts landed with zero airspeed.
        flying = !player.IsOnGround();
        direction = player.transform.forward;
        // Shrink to an upright bird-sized capsule whose bottom stays where
        // the human capsule's bottom was.
        capsule.direction = 1;
        capsule.radius = Mathf.Min(oldRadius, BirdRadius);
        capsule.height = Mathf.Min(oldHeight, BirdHeight);
        // Keeps the capsule bottom fixed. Max handles capsules whose height is below the diameter,
        // which act as spheres. Example: center y 0.9, height 1.8, radius 0.4 gives a bottom of 0;
        // the bird height is max(0.55, 0.44) = 0.55, so the new center y is 0.275.
        var oldBottom = oldCenter.y - Mathf.Max(oldHeight, oldRadius * 2f) * 0.5f;
        capsule.center = new Vector3(oldCenter.x, oldBottom + Mathf.Max(capsule.height, capsule.radius * 2f) * 0.5f, oldCenter.z);
        airspeed = flying ? HearthBird.Core.BirdFlight.TakeoffSpeed : 0f;
        sprinting = false;
        sprintInput = default;
        // Only the local player's physics and camera change: continuous collision for fast flight,
        // a low eye, and crouch, autorun and input delay cleared.
        if (player == Player.m_localPlayer)
        {
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            player.m_eye.localPosition = new Vector3(oldEye.x, 0.65f, oldEye.z);
            Crouch(player) = false;
            player.m_autoRun = false;
            PlayerController.SetTakeInputDelay(0f);
        }
        modelRoot.SetActive(true);
        // A zero scan time makes the HidePlayer call below run a full renderer and light scan
        // immediately.
        nextRenderScan = 0f;
        HidePlayer();
        Puff(player.transform.position + Vector3.up * 0.5f);
        return true;
    }
    void HidePlayer()
    {
        // Unscaled time keeps the rescan rate steady under any time scale.
        if (Time.unscaledTime >= nextRenderScan)
        {
            // Rediscover late additions at 4 Hz; every other frame only walks the cache.
            nextRenderScan = Time.unscaledTime + 0.25f;
            foreach (var r in player.GetComponentsInChildren<Renderer>(true))
                if (!r.transform.IsChildOf(modelRoot.transform) && !renderers.ContainsKey(r)) renderers.Add(r, r.forceRenderingOff);
            foreach (var l in player.GetComponentsInChildren<Light>(true))
                if (!l.transform.IsChildOf(modelRoot.transform) && !lights.ContainsKey(l)) lights.Add(l, l.enabled);
            // Drops entries whose objects were destroyed; Unity's null check treats them as false.
            foreach (var r in renderers.Keys.Where(r => !r).ToArray()) renderers.Remove(r);
            foreach (var l in lights.Keys.Where(l => !l).ToArray()) lights.Remove(l);
        }
        foreach (var r in renderers.Keys) if (r) r.forceRenderingOff = true;
        foreach (var l in lights.Keys) if (l) l.enabled = false;
    }
    void LateUpdate()
    {
        if (!player) return;
        var shouldBeBird = IsActive(player);
        // Entering bird form. A failed setup restores the human form, and for the local player it
        // also ends the session so no bird is left without a model.
        if (shouldBeBird && !active)
        {
            // If the bird form cannot be set up, restore the human form and
            // end the local session instead of keeping a bird without a model.
            try
            {
                if (!Begin())
                {
                    if (player == Player.m_localPlayer) Plugin.Instance.Birds.StopLocal();
                    return;
                }
            }
            catch (System.Exception error)
            {
                // End restores only what Begin marked active, so a partial setup is undone without
                // a puff.
                End(false);
                Plugin.Instance.Error("Bird visual restored after an error", error);
                if (player == Player.m_localPlayer) Plugin.Instance.Birds.StopLocal();
                return;
            }
        }
        // End runs every frame while not a bird. When inactive it only resets flags, clears the
        // caches and destroys any leftover model root.
        if (!shouldBeBird)
        {
            // Only the local player stops its own session; remote players
            // just drop their visual.
            if (active && player == Player.m_localPlayer && ZNet.instance)
                Plugin.Instance?.Birds?.StopLocal();
            End(true);
            return;
        }
        HidePlayer();
        RememberClearPosition();
        // The local player uses its own flag; remote players use the synced landed flag.
        var visuallyFlying = player == Player.m_localPlayer ? flying : !player.GetComponent<ZNetView>().GetZDO().GetBool(LandedKey, true);
        if (flyingModel != landedModel)
        {
            flyingModel.SetActive(visuallyFlying);
            landedModel.SetActive(!visuallyFlying);
        }
        var velocity = player.GetVelocity();
        // The model faces the velocity only in flight and above a squared speed of 0.2 (about 0.45
        // m/s). Otherwise it faces the player's forward.
        var target = Quaternion.LookRotation(visuallyFlying && velocity.sqrMagnitude > .2f ? velocity.normalized : player.transform.forward, Vector3.up);
        // Eases toward the target at a rate of 10 per second instead of snapping.
        modelRoot.transform.rotation = Quaternion.Slerp(modelRoot.transform.rotation, target, Time.deltaTime * 10f);
        foreach (var animator in modelRoot.GetComponentsInChildren<Animator>(true))
            foreach (var parameter in animator.parameters)
                if (parameter.type == AnimatorControllerParameterType.Bool)
                {
                    if (parameter.name == "flying") animator.SetBool(parameter.nameHash, visuallyFlying);
                    // Flaps for the first 2.8 s of each 4 s cycle and glides for the remaining 1.2
                    // s.
                    if (parameter.name == "flapping") animator.SetBool(parameter.nameHash, visuallyFlying && Mathf.Repeat(Time.time, 4f) < 2.8f);
                }
        if (player == Player.m_localPlayer)
        {
            player.GetComponent<ZNetView>().GetZDO().Set(LandedKey, !flying);
            // Attaching, intros, swimming and debug flight end the bird form.
            if (player.IsAttached() || player.InIntro() || player.IsSwimming() || player.IsDebugFlying())
                Plugin.Instance.Birds.StopLocal();
        }
    }
    /// <summary>
    /// On the ground, movement keeps only forward input, clamped to 0..1. For example (1, 0, 0.7)
    /// becomes (0, 0, 0.7) and (0.5, 0, -1) becomes zero. In flight, movement is zeroed because
    /// Motion steers instead.
    /// </summary>
    internal void Controls(ref Vector3 movedir, bool jump, bool crouch)
    {
        if (!active && !Begin()) return;
        var allowed = controller && TakeInput(controller, false) && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen() && !Hud.InRadial();
        sprinting = sprintInput.Update(ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"), ZInput.ToggleRun, allowed);
        // Holding Jump across an unavailable takeoff must not take off when
        // the native item-wheel/radial/store/panel suppression later clears.
        // A press that begins while allowed is the only flight confirmation.
        var jumpPressed = jumpInput.Update(ZInput.GetButton("Jump"), ZInput.GetButton("JoyJump"), jump, allowed);
        // The flag is OR-ed so a press stays queued until Motion consumes it. It also needs energy
        // to allow flight.
        takeoff |= jumpPressed && !flying && Plugin.Instance.Energy.CanFly;
        if (crouch && flying) landing = true;
        // A jump press in the same frame as crouch cancels the landing, because this line runs
        // second.
        if (jumpPressed) landing = false;
        movedir = flying ? Vector3.zero : new Vector3(0f, 0f, Mathf.Clamp01(movedir.z));
    }
    /// <summary>
    /// Returns true when the body should be left to normal movement: on the ground, after landing
    /// or on exit. It returns false after it has set the flight velocity itself.
    /// </summary>
    internal bool Motion(float dt)
    {
        if (!active && !Begin()) return true;
        // The peak altitude is pinned to the current height and the fall timer to zero, so no fall
        // distance builds up while in bird form.
        AirAltitude(player) = player.transform.position.y;
        FallTimer(player) = 0f;
        if (takeoff)
        {
            takeoff = false;
            flying = true;
            launchedAt = Time.time;
            airspeed = HearthBird.Core.BirdFlight.TakeoffSpeed;
            // Takeoff aims forward and up; forward + 0.65 up is about 33 degrees above horizontal.
            direction = (player.transform.forward + Vector3.up * .65f).normalized;
            GroundTouch(player) = 1f;
        }
        if (!flying && Time.time >= settlingUntil && !player.IsOnGround())
        {
            flying = true;
            // Backdating the launch by one second skips the 0.35 s climb and the 0.45 s landing
            // grace for an edge fall.
            launchedAt = Time.time - 1f;
            direction = player.transform.forward;
            airspeed = HearthBird.Core.BirdFlight.TakeoffSpeed;
        }
        if (flying && HearthBird.Core.BirdFlight.CanLand(Time.time - launchedAt, player.IsOnGround(), direction.y, landing))
        {
            flying = false;
            airspeed = 0f;
            landing = false;
            body.useGravity = true;
            // Start a predictable vanilla descent; vanilla triggers its own
            // landing presentation when its physics system registers ground.
            body.linearVelocity = new Vector3(0f, Mathf.Min(body.linearVelocity.y, 0f), 0f);
        }
        if (!flying)
        {
            airspeed = 0f;
            body.useGravity = true;
            return true;
        }
        // Flight with no energy left ends the whole session, not just the flight.
        if (!Plugin.Instance.Energy.CanFly) { Plugin.Instance.Birds.StopLocal(); End(true); return true; }
        var look = player.GetLookDir();
        var horiz = new Vector3(look.x, 0f, look.z);
        // When looking straight up or down the horizontal part vanishes, so heading falls back to
        // the body's forward.
        if (horiz.sqrMagnitude < .001f) horiz = player.transform.forward;
        // The flight pitch follows the look pitch only up to a capped angle,
        // so glancing at the ground or sky does not steer straight into it.
        var targetPitch = HearthBird.Core.BirdFlight.Pitch(look.y);
        var target = horiz.normalized * Mathf.Cos(targetPitch) + Vector3.up * Mathf.Sin(targetPitch);
        // The landing glide is horizontal minus 0.45 up, about 24 degrees down.
        if (landing) target = (horiz.normalized - Vector3.up * 0.45f).normalized;
        // During the first 0.35 s after launch the climb direction overrides look and landing
        // steering.
        if (Time.time - launchedAt < .35f) target = (horiz.normalized + Vector3.up * .65f).normalized;
        // The turn is limited to TurnDegrees per second, so direction changes gradually.
        direction = Vector3.RotateTowards(direction, target, HearthBird.Core.BirdFlight.TurnDegrees * Mathf.Deg2Rad * dt, 1f).normalized;
        airspeed = HearthBird.Core.BirdFlight.StepSpeed(airspeed, direction.y, sprinting, dt);
        var stepDistance = airspeed * dt;
        var hitsObstacle = body.SweepTest(direction, out var hit, stepDistance + HearthBird.Core.BirdFlight.Skin, QueryTriggerInteraction.Ignore);
        // Touching down needs a surface with normal y above 0.55 (slopes flatter than about 57
        // degrees), a descending direction and at least 0.45 s since launch. Walls and ceilings
        // only slow the bird.
        if (hitsObstacle && hit.normal.y > .55f && direction.y < 0f && Time.time - launchedAt > .45f)
        {
            flying = false;
            airspeed = 0f;
            landing = false;
            settlingUntil = Time.time + .25f;
            body.useGravity = true;
            body.linearVelocity = Vector3.down;
            return true;
        }
        body.useGravity = false;
        // The hit distance, or null with no hit, lets SweptSpeed cap the speed so the body stops
        // short of the obstacle.
        airspeed = HearthBird.Core.BirdFlight.SweptSpeed(airspeed, dt, hitsObstacle ? hit.distance : null);
        body.linearVelocity = direction * airspeed;
        body.angularVelocity = Vector3.zero;
        var flat = new Vector3(direction.x, 0f, direction.z);
        // Only yaw follows flight, so the body never pitches or rolls.
        if (flat.sqrMagnitude > .001f) body.MoveRotation(Quaternion.LookRotation(flat));
        GroundTouch(player) += dt;
        JumpTimer(player) += dt;
        return false;
    }
    /// <summary>
    /// Rebuilds the saved human capsule in world space, including lossy scale and the saved axis (0
    /// x, 1 y, 2 z), and checks it for overlaps. Example at unit scale: height 1.8 and radius 0.4
    /// give a half length of 0.9, so the sphere centers sit 0.5 above and below the center. The
    /// radius is shrunk by 0.02 so surfaces just touching do not count.
    /// </summary>
    bool HumanFits(Vector3 position)
    {
        var scale = capsule.transform.lossyScale;
        var axis = oldCapsuleDirection == 0 ? Vector3.right : oldCapsuleDirection == 2 ? Vector3.forward : Vector3.up;
        var axisScale = Mathf.Abs(oldCapsuleDirection == 0 ? scale.x : oldCapsuleDirection == 2 ? scale.z : scale.y);
        var cross = oldCapsuleDirection == 0 ? Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)) :
            oldCapsuleDirection == 2 ? Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)) :
                                       Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        var radius = oldRadius * cross;
        var half = Mathf.Max(oldHeight * axisScale * .5f, radius);
        var center = position + capsule.transform.TransformVector(oldCenter);
        var end = capsule.transform.TransformDirection(axis) * (half - radius);
        var count = Physics.OverlapCapsuleNonAlloc(center - end, center + end,
            Mathf.Max(.01f, radius - .02f), clearanceHits, ~0, QueryTriggerInteraction.Ignore);
        // A full buffer may hide more hits, so it counts as blocked.
        if (count == clearanceHits.Length) return false;
        for (var index = 0; index < count; index++)
        {
            var other = clearanceHits[index];
            // Ignores the player's own colliders and children, and pairs that physics ignores
            // anyway; any other hit blocks.
            if (!other || other.attachedRigidbody == body || other.transform.IsChildOf(player.transform) ||
                Physics.GetIgnoreLayerCollision(capsule.gameObject.layer, other.gameObject.layer) ||
                Physics.GetIgnoreCollision(capsule, other)) continue;
            return false;
        }
        return true;
    }
    void RememberClearPosition()
    {
        // Only the local player's body is relocated on exit, so only it
        // tracks the last position where the human capsule fits.
        if (player != Player.m_localPlayer || !body || Time.time < nextClearanceProbe) return;
        nextClearanceProbe = Time.time + ClearanceInterval;
        var position = body.position;
        // Skips the overlap test when the body has moved less than 0.1 m since the last probe.
        if ((position - lastClearanceProbe).sqrMagnitude < .01f) return;
        lastClearanceProbe = position;
        if (HumanFits(position)) lastClearPosition = position;
    }
    /// <summary>
    /// Candidates in order: the last clear spot, the entry spot, then 8 points 0.75 m out and 0.5 m
    /// up at 45 degree steps, then 0.5, 1, 1.5 and 2 m straight up. Only the generated offsets also
    /// need a clear sweep from the current body.
    /// </summary>
    bool TryRestorePosition(out Vector3 safe)
    {
        safe = lastClearPosition;
        if (HumanFits(safe)) return true;
        safe = entryPosition;
        if (HumanFits(safe)) return true;
        for (var ring = 0; ring < 12; ring++)
        {
            var angle = ring * Mathf.PI * .25f;
            var offset = ring < 8 ? new Vector3(Mathf.Cos(angle) * .75f, .5f, Mathf.Sin(angle) * .75f)
                : Vector3.up * ((ring - 7) * .5f);
            safe = body.position + offset;
            if (HumanFits(safe) && !body.SweepTest(offset.normalized, out _, offset.magnitude, QueryTriggerInteraction.Ignore)) return true;
        }
        return false;
    }
    void RestoreCapsule(bool relocate)
    {
        if (!capsule) return;
        // Relocation is tried only for the local player in an ordinary state, and only when the
        // human capsule does not already fit where the body is.
        if (relocate && player && player == Player.m_localPlayer && body && !player.IsDead() && !player.IsTeleporting() &&
            !player.InCutscene() && !player.InIntro() && !player.IsAttached() && !HumanFits(body.position) && TryRestorePosition(out var safe))
        {
            body.position = safe;
            player.transform.position = safe;
            body.linearVelocity = Vector3.zero;
            GroundTouch(player) = 1f;
        }
        capsule.radius = oldRadius;
        capsule.height = oldHeight;
        capsule.center = oldCenter;
        capsule.direction = oldCapsuleDirection;
    }
    /// <summary>
    /// The capsule is restored first so relocation still sweeps with the bird capsule. Calling End
    /// again when inactive only resets flags and caches.
    /// </summary>
    internal void End(bool effect, bool relocate = true)
    {
        if (active)
        {
            jumpInput = default;
            RestoreCapsule(relocate);
            foreach (var pair in renderers) if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
            foreach (var pair in lights) if (pair.Key) pair.Key.enabled = pair.Value;
            if (player && player == Player.m_localPlayer)
            {
                if (body) { body.useGravity = oldGravity; body.collisionDetectionMode = oldCollision; }
                player.m_eye.localPosition = oldEye;
                AirAltitude(player) = player.transform.position.y;
                FallTimer(player) = 0f;
            }
            if (effect && player && !player.IsDead()) Puff(player.transform.position + Vector3.up * .5f);
        }
        active = flying = takeoff = landing = sprinting = false;
        airspeed = 0f;
        sprintInput = default;
        renderers.Clear();
        lights.Clear();
        if (modelRoot) { modelRoot.SetActive(false); Destroy(modelRoot); }
        modelRoot = null;
    }
    /// <summary>
    /// Destruction restores without a puff and without moving the player.
    /// </summary>
    void OnDestroy() => End(false, false);
    static void Puff(Vector3 position)
    {
        // A short grey feather puff built on the raven despawn effect's material.
        var vfx = ZNetScene.instance ? ZNetScene.instance.GetPrefab("vfx_raven_despawn") : null;
        var renderer = vfx ? vfx.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
        if (!renderer || !renderer.sharedMaterial) return;
        var go = new GameObject("Bird feather puff");
        go.transform.position = position;
        var p = go.AddComponent<ParticleSystem>();
        // The new system is stopped before configuration, since Unity rejects setting the duration
        // while a system is playing.
        p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        p.GetComponent<ParticleSystemRenderer>().sharedMaterial = renderer.sharedMaterial;
        var main = p.main;
        main.loop = false; main.duration = .3f; main.startLifetime = .55f; main.startSpeed = .35f;
        main.startSize = .06f; main.startColor = new Color(.65f, .68f, .72f, .3f);
        main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 12;
        var emission = p.emission;
        emission.rateOverTime = 0f;
        // Emits one burst of 9 particles at the start, within the 12-particle cap.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 9) });
        var shape = p.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .3f;
        var color = p.colorOverLifetime;
        color.enabled = true;
        color.color = new Gradient { colorKeys = new[] { new GradientColorKey(Color.gray, 0f), new GradientColorKey(Color.gray, 1f) },
            alphaKeys = new[] { new GradientAlphaKey(.3f, 0f), new GradientAlphaKey(0f, 1f) } };
        p.Play();
        // Destroyed after 1.2 s, well after the 0.3 s emission plus the 0.55 s particle lifetime.
        Destroy(go, 1.2f);
    }
}
