/*
 * Finds the enemy under the crosshair by casting the local player's camera ray and keeping the
 * nearest enemy hit that no nearer collider hides, then exposes it as Target with a distance and a
 * Reason string. Update clears its outputs and builds the ray. It runs Scan once on a broad mask
 * and, if that finds no enemy, again on enemy layers only, then confirms the enemy is alive. Scan
 * fills one shared static hit buffer and skips the player's own colliders through IsSelf.
 * TryGetHeadWorld and TopY compute a world point above a given enemy's head, caching one enemy's
 * renderer height between calls.
 */
namespace SelroTra.GTFOEnemyHealthBar;

using System;

/// <summary>
/// The readout is strictly reticle-driven: the only candidate is whatever
/// enemy the camera ray actually hits, so a nearer blocker in front always
/// wins and the bar never points at an enemy that is not focused.
/// </summary>
internal static class FocusTracker
{
    private const int RayBufferSize = 48;
    /// <summary>
    /// Slack in metres: an enemy hit up to 5 cm beyond the nearest blocker still counts, because
    /// that enemy's own collider is often the blocker.
    /// </summary>
    private const float BlockerTolerance = 0.05f;
    /// <summary>
    /// Gap added above the measured head level before the configured offset.
    /// </summary>
    private const float HeadPaddingMetres = 0.12f;
    /// <summary>
    /// How long TopY reuses a measured renderer height for the same enemy.
    /// </summary>
    private const float BoundsRefreshSeconds = 0.35f;
    /// <summary>
    /// Limits on how far a renderer top may sit above the anchor: 2 m over a head limb, or 6 m over
    /// a model or agent root.
    /// </summary>
    private const float MaxBoundsAboveHeadMetres = 2f;
    private const float MaxBoundsAboveRootMetres = 6f;
    /// <summary>
    /// A renderer top more than 0.6 m below the anchor is ignored.
    /// </summary>
    private const float MaxBoundsBelowAnchorMetres = 0.6f;
    /// <summary>
    /// Height added to a model or root position when the enemy has no head limb.
    /// </summary>
    private const float FallbackBodyHeightMetres = 1.6f;

    /// <summary>Reused raycast result buffer.</summary>
    private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.RaycastHit> Hits
        = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.RaycastHit>(RayBufferSize);

    /// <summary>
    /// Why the last update did or did not produce a target.
    /// </summary>
    internal static string Reason { get; private set; } = "idle";

    // Local player's root transform, so hits on the player's own colliders are skipped.
    private static UnityEngine.Transform _playerRoot;

    /// <summary>
    /// Cleared at the start of every Update, so it only ever holds an enemy that passed every check
    /// in the latest call.
    /// </summary>
    internal static Enemies.EnemyAgent Target { get; private set; }
    internal static float Distance { get; private set; }
    /// <summary>
    /// The broad first-pass mask from the latest Update that got far enough to build it.
    /// </summary>
    internal static int MaskValue { get; private set; }
    /// <summary>
    /// Raw hit counts summed over both passes of the latest Update; EnemyHits counts only the hits
    /// that resolved to an enemy agent.
    /// </summary>
    internal static int HitsSeen { get; private set; }
    internal static int EnemyHits { get; private set; }

    internal static void Reset()
    {
        Target = null;
        Distance = 0f;
        Reason = "idle";
        HitsSeen = 0;
        EnemyHits = 0;
        // Drops the cached renderer height so the next TopY call measures again.
        _boundsId = int.MinValue;
        _boundsValid = false;
    }

    /// <summary>
    /// Updates <see cref="Target"/>. Every branch must end in a real, nearest-first,
    /// unobstructed, still-alive enemy, and every exit records a reason.
    /// </summary>
    internal static void Update(float configuredMaxDistance)
    {
        Target = null;
        Distance = 0f;
        HitsSeen = 0;
        EnemyHits = 0;
        // For example, a configured 0 becomes 5 m and NaN becomes 60 m.
        float range = BarPolicy.MaxDistance(configuredMaxDistance);

        try
        {
            if (!Player.PlayerManager.HasLocalPlayerAgent()) { Reason = "no-local-player"; return; }
            Player.PlayerAgent local = Player.PlayerManager.GetLocalPlayerAgent();
            if (local == null) { Reason = "no-local-player"; return; }
            // Never aim from an agent that is not locally owned.
            if (!local.IsLocallyOwned) { Reason = "not-local-owner"; return; }

            FPSCamera cam = local.FPSCamera;
            if (cam == null) { Reason = "no-camera"; return; }

            UnityEngine.Vector3 origin = cam.CameraRayPos;
            // Falls back to the camera position when the ray origin is non-finite or within 1 cm
            // of the world origin.
            if (!BarPolicy.IsFinite3(origin.x, origin.y, origin.z) || origin.sqrMagnitude < 0.0001f)
                origin = cam.Position;

            UnityEngine.Vector3 direction = cam.CameraRayDir;
            if (!BarPolicy.IsFinite3(direction.x, direction.y, direction.z) || direction.sqrMagnitude < 0.0001f)
                direction = cam.Forward;

            // Both fallbacks can still be unusable, so the ray is checked once more before any
            // cast.
            if (!BarPolicy.IsFinite3(origin.x, origin.y, origin.z)
                || !BarPolicy.IsFinite3(direction.x, direction.y, direction.z)
                || direction.sqrMagnitude < 0.0001f)
            {
                Reason = "no-ray";
                return;
            }
            direction = direction.normalized;

            // Refreshed on each call so IsSelf, called from Scan, skips the current local player's
            // colliders.
            _playerRoot = local.transform;
            int mask = LayerManager.MASK_BULLETWEAPON_RAY
                     | LayerManager.MASK_CAMERA_RAY
                     | LayerManager.MASK_ENEMY
                     | LayerManager.MASK_ENEMY_DAMAGABLE;
            MaskValue = mask;

            Enemies.EnemyAgent nearest;
            float nearestDistance, blocker;
            // The exact crosshair ray. Against a wall the wall is the nearest hit,
            // so it beats any enemy behind it.
            Scan(origin, direction, range, mask, out nearest, out nearestDistance, out blocker);

            if (nearest == null)
            {
                // Second pass, enemy and damagable layers only; its enemy still has
                // to lie no farther than the first pass's nearest blocker.
                float firstBlocker = blocker;
                // LayerBit turns layer indices into mask bits and returns 0 for an index outside
                // 0–31, so a bad index adds nothing.
                int enemyMask = LayerBit(LayerManager.LAYER_ENEMY)
                              | LayerBit(LayerManager.LAYER_ENEMY_DAMAGABLE)
                              | LayerManager.MASK_ENEMY
                              | LayerManager.MASK_ENEMY_DAMAGABLE;

                Enemies.EnemyAgent candidate;
                float candidateDistance, candidateBlocker;
                // This pass reuses the shared hit buffer, which is fine because the first pass's
                // results were already copied into locals.
                Scan(origin, direction, range, enemyMask, out candidate, out candidateDistance, out candidateBlocker);
                // For example, with a first-pass blocker at 8.0 m, an enemy at 8.03 m is accepted
                // and one at 8.2 m is not. With no first-pass hits the blocker is infinite, so any
                // enemy is accepted.
                if (candidate != null && candidateDistance <= firstBlocker + BlockerTolerance)
                {
                    nearest = candidate;
                    nearestDistance = candidateDistance;
                    // Keeps the first-pass blocker so the check below compares against walls that
                    // the enemy-only pass cannot see.
                    blocker = firstBlocker;
                }
            }

            if (nearest == null) { Reason = "no-enemy"; return; }

            // A nearer blocker hides a farther enemy, so it never resolves.
            if (nearestDistance > blocker + BlockerTolerance) { Reason = "blocked"; return; }

            // Confirm the enemy is alive and its damage component reports health.
            if (!IsAlive(nearest)) { Reason = "target-not-alive"; return; }

            Target = nearest;
            Distance = nearestDistance;
            Reason = "enemy";
        }
        catch (Exception ex)
        {
            // Any engine or interop exception ends with no target and the exception type as the
            // reason.
            Target = null;
            Distance = 0f;
            Reason = "error:" + ex.GetType().Name;
        }
    }

    /// <summary>
    /// One RaycastNonAlloc pass: fills the nearest valid enemy found plus the
    /// nearest blocker. RaycastNonAlloc does not sort, so distance is compared
    /// explicitly. Several colliders commonly belong to one enemy; only a
    /// strictly nearer hit replaces the current target.
    /// </summary>
    private static bool Scan(UnityEngine.Vector3 origin, UnityEngine.Vector3 direction,
                             float maxDistance, int mask,
                             out Enemies.EnemyAgent nearest, out float nearestDistance, out float blocker)
    {
        nearest = null;
        nearestDistance = float.PositiveInfinity;
        blocker = float.PositiveInfinity;

        // Trigger colliders are excluded, and the returned count is at most the buffer length of
        // 48.
        int count = UnityEngine.Physics.RaycastNonAlloc(origin, direction, Hits,
            maxDistance, mask, UnityEngine.QueryTriggerInteraction.Ignore);
        if (count <= 0) return false;
        // Accumulated rather than assigned, so both passes add up in HitsSeen.
        HitsSeen += count;

        // Never walk past the filled portion of the buffer.
        int limit = count < Hits.Length ? count : Hits.Length;
        for (int i = 0; i < limit; i++)
        {
            UnityEngine.RaycastHit hit = Hits[i];

            UnityEngine.Collider collider = hit.collider;
            if (collider == null) continue;

            UnityEngine.Transform candidate = collider.transform;
            // The player's own colliders are skipped before they can count as blockers, so the
            // player's body never hides an enemy.
            if (candidate == null || IsSelf(candidate)) continue;

            float distance = hit.distance;
            if (!BarPolicy.IsFinite(distance) || distance < 0f) continue;

            // Every other valid hit, enemy or not, can lower the blocker, so an enemy's own
            // collider is often the blocker for itself.
            if (distance < blocker) blocker = distance;

            // Limb and body colliders map to the agent on any parent; hits with no agent above
            // them act only as blockers.
            Enemies.EnemyAgent enemy = Resolve(collider);
            if (enemy == null) continue;

            EnemyHits++;
            // Strict less-than: the first equal-distance collider found wins, so
            // two limb colliders at the same range never flip the result.
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = enemy;
            }
        }

        return true;
    }

    private static Enemies.EnemyAgent Resolve(UnityEngine.Collider collider)
    {
        // Any exception during the lookup counts as no enemy.
        try { return collider.GetComponentInParent<Enemies.EnemyAgent>(); }
        catch { return null; }
    }

    private static bool IsAlive(Enemies.EnemyAgent enemy)
    {
        try
        {
            // Requires both the alive flag and a finite, positive health reading; any exception
            // counts as not alive.
            if (enemy == null || !enemy.m_alive) return false;
            Dam_EnemyDamageBase damage = enemy.Damage;
            if (damage == null) return false;
            float health = damage.Health;
            return BarPolicy.IsFinite(health) && health > 0f;
        }
        catch { return false; }
    }

    private static bool IsSelf(UnityEngine.Transform candidate)
    {
        if (_playerRoot == null || candidate == null) return false;
        // Matches the root itself or any descendant; a failing check counts as not self.
        try { return candidate == _playerRoot || candidate.IsChildOf(_playerRoot); }
        catch { return false; }
    }

    private static int LayerBit(int layer)
    {
        // For example, layer 8 gives 256. Out-of-range layers give 0 instead of wrapping, since C#
        // masks shift counts to five bits.
        return layer >= 0 && layer < 32 ? (1 << layer) : 0;
    }

    /// <summary>
    /// The raw <c>EnemyDataBlock.name</c> of the enemy's data block, or "Unknown".
    /// </summary>
    internal static string RawNameOf(Enemies.EnemyAgent enemy)
    {
        if (enemy == null) return "Unknown";
        try
        {
            // Any lookup failure or blank block name yields Unknown.
            GameData.EnemyDataBlock block = GameData.GameDataBlockBase<GameData.EnemyDataBlock>.GetBlock(enemy.EnemyDataID);
            if (block != null && !string.IsNullOrWhiteSpace(block.name))
                return block.name;
        }
        catch { }
        return "Unknown";
    }

    /// <summary>
    /// World point just above the enemy's head, for the head anchor.
    ///
    /// Prefers the head limb; without one it falls back to the main model (or
    /// the agent) plus an average body height. The measured top of the rendered
    /// mesh raises the point when it lies above that level, but only while it
    /// stays within a believable distance of the anchor, so flung limbs or an
    /// unsettled mesh cannot launch the readout away from the enemy.
    /// </summary>
    internal static bool TryGetHeadWorld(Enemies.EnemyAgent enemy, float headOffsetMetres, out UnityEngine.Vector3 world)
    {
        world = UnityEngine.Vector3.zero;
        if (enemy == null) return false;

        try
        {
            UnityEngine.Vector3 anchor;
            bool onHead;
            Dam_EnemyDamageLimb head = enemy.m_headLimb;
            if (head != null)
            {
                UnityEngine.Transform limb = head.transform;
                // A head limb without a transform gives no point at all, rather than falling back
                // to the body.
                if (limb == null) return false;
                anchor = limb.position;
                onHead = true;
            }
            else
            {
                UnityEngine.Transform model = enemy.MainModelTransform;
                // Uses the main model when present, otherwise the agent's own transform.
                anchor = model != null ? model.position : enemy.transform.position;
                onHead = false;
            }
            if (!BarPolicy.IsFinite3(anchor.x, anchor.y, anchor.z)) return false;

            // No head limb: stand in for it with an average body height.
            float levelY = onHead ? anchor.y : anchor.y + FallbackBodyHeightMetres;
            float topY = TopY(enemy);

            // Ignore a mesh top that sits too far above the anchor.
            float aboveLimit = onHead ? MaxBoundsAboveHeadMetres : MaxBoundsAboveRootMetres;
            // Nor trust a top that dips too far below the anchor.
            float belowLimit = anchor.y - MaxBoundsBelowAnchorMetres;
            // Worked case without a head limb: a root at y 0 gives level 1.6. A top of 2.1 lies
            // within −0.6 to 6 and above 1.6, so the level becomes 2.1, while a top of 1.2 is
            // ignored.
            if (topY >= belowLimit && topY <= anchor.y + aboveLimit && topY > levelY)
                levelY = topY;

            // The final height is the level plus 0.12 m of padding plus the configured offset; for
            // example, a top of 11.5 with an offset of 0.12 gives 11.74.
            world = new UnityEngine.Vector3(anchor.x, levelY + HeadPaddingMetres + headOffsetMetres, anchor.z);
            return BarPolicy.IsFinite3(world.x, world.y, world.z);
        }
        catch { return false; }
    }

    // Cached highest renderer top of the last measured enemy.
    private static float _boundsTopY;
    /// <summary>
    /// Set only after a measurement finishes; Reset and the start of each new measurement clear it.
    /// </summary>
    private static bool _boundsValid;

    /// <summary>
    /// Highest world point among the enemy's enabled renderers, or negative
    /// infinity when none reports one. Cached per enemy instance and refreshed on a slow clock.
    /// </summary>
    private static float TopY(Enemies.EnemyAgent enemy)
    {
        // A failing instance-id lookup falls back to int.MinValue, the same key that Reset stores.
        int id;
        try { id = enemy.GetInstanceID(); }
        catch { id = int.MinValue; }

        float now = UnityEngine.Time.unscaledTime;
        // The same enemy within 0.35 s of its last measurement reuses the cached top, timed on the
        // unscaled clock so time scaling does not stretch the interval; a different enemy or an
        // older value triggers a new measurement.
        if (id == _boundsId && _boundsValid && (now - _boundsAt) < BoundsRefreshSeconds) return _boundsTopY;

        // The key and time are stored before measuring, so a failed measurement is also cached, as
        // negative infinity, until the interval passes.
        _boundsId = id;
        _boundsAt = now;
        _boundsValid = false;
        _boundsTopY = float.NegativeInfinity;

        float top = float.NegativeInfinity;
        try
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<UnityEngine.Renderer> renderers
                = enemy.GetComponentsInChildren<UnityEngine.Renderer>(true);
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    UnityEngine.Renderer renderer = renderers[i];
                    if (renderer == null || !renderer.enabled) continue;
                    float y = renderer.bounds.max.y;
                    if (BarPolicy.IsFinite(y) && y > top) top = y;
                }
            }
        }
        catch { top = float.NegativeInfinity; }

        // When no enabled renderer reports a finite top, negative infinity is cached; it lies below
        // TryGetHeadWorld's range, so the level stands.
        _boundsTopY = top;
        _boundsValid = true;
        return top;
    }

    // Bounds cache key and refresh time, keyed by instance so a different
    // enemy never reads back a stale height.
    private static int _boundsId = int.MinValue;
    /// <summary>
    /// Starts at negative infinity so that a first call can never look fresh.
    /// </summary>
    private static float _boundsAt = float.NegativeInfinity;
}
