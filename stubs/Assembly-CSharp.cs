// Stand-in for the game's Assembly-CSharp: the player, camera, layer, enemy and data-block types
// that FocusTracker and HealthBarHud read, with the setters a host needs to build a level.
using System.Collections.Generic;
using UnityEngine;

public sealed class FPSCamera : MonoBehaviour
{
    /// <summary>The crosshair ray, which the host aims.</summary>
    public Vector3 CameraRayPos { get; set; }
    public Vector3 CameraRayDir { get; set; }
    public Vector3 Position => transform.position;
    public Vector3 Forward => transform.forward;
}

/// <summary>Layer numbers and masks of this stand-in world; walls sit on layer 0.</summary>
public static class LayerManager
{
    public static int LAYER_ENEMY = 9;
    public static int LAYER_ENEMY_DAMAGABLE = 10;
    public static int MASK_ENEMY = 1 << 9;
    public static int MASK_ENEMY_DAMAGABLE = 1 << 10;
    public static int MASK_CAMERA_RAY = 1 << 0;
    public static int MASK_BULLETWEAPON_RAY = 1 << 0 | 1 << 10;
}

public static class CameraManager
{
    /// <summary>The camera the level renders with; the host sets it.</summary>
    public static Camera Current { get; set; }
    public static Camera GetCurrentCamera() => Current;
}

public sealed class Dam_EnemyDamageBase
{
    public float Health { get; set; }
    public float HealthMax { get; set; }
}

public sealed class Dam_EnemyDamageLimb : MonoBehaviour { }

namespace Player
{
    public static class PlayerManager
    {
        /// <summary>The local player, or null; the host sets it.</summary>
        public static PlayerAgent LocalPlayerAgent { get; set; }
        public static bool HasLocalPlayerAgent() => LocalPlayerAgent != null;
        public static PlayerAgent GetLocalPlayerAgent() => LocalPlayerAgent;
    }

    public sealed class PlayerAgent : MonoBehaviour
    {
        public bool IsLocallyOwned { get; set; } = true;
        public FPSCamera FPSCamera { get; set; }
    }
}

namespace Enemies
{
    public sealed class EnemyAgent : MonoBehaviour
    {
        public bool m_alive = true;
        public Dam_EnemyDamageLimb m_headLimb;
        public Dam_EnemyDamageBase Damage { get; set; }
        public Transform MainModelTransform { get; set; }
        public uint EnemyDataID { get; set; }
    }
}

namespace GameData
{
    public class GameDataBlockBase<T> where T : GameDataBlockBase<T>
    {
        private static readonly Dictionary<uint, T> Blocks = new();
        public uint persistentID;
        public string name;
        public static T GetBlock(uint id) => Blocks.TryGetValue(id, out T block) ? block : null;
        public static void AddBlock(T block) => Blocks[block.persistentID] = block;
    }

    public sealed class EnemyDataBlock : GameDataBlockBase<EnemyDataBlock> { }
}
