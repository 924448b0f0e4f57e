// Stand-in for the game's SemiFunc helpers and GameManager's multiplayer flag. The queries are
// computed from the scene as it stands.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class GameManager
{
    // Set by the host when the round is played in a multiplayer room.
    public static bool multiplayer;

    public static bool Multiplayer() => multiplayer;
}

public static class SemiFunc
{
    // Set by the host while freshly spawned enemies must hold still.
    public static bool enemySpawnIdlePause;

    private static readonly Dictionary<object, float> NextTick = new Dictionary<object, float>();

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);

    public static bool OwnerOnlyRPC(PhotonMessageInfo info, PhotonView view) => !IsMultiplayer() || (view != null && info.Sender != null && info.Sender == view.Owner);

    public static bool EnemySpawnIdlePause() => enemySpawnIdlePause;

    public static bool EnemyForceLeave(Enemy enemy) => enemy.forceLeave;

    // A spawn goes ahead while the enemy is still in the level.
    public static bool EnemySpawn(Enemy enemy) => enemy && enemy.gameObject.activeInHierarchy;

    public static List<PlayerAvatar> PlayerGetList() => new List<PlayerAvatar>(Object.FindObjectsOfType<PlayerAvatar>());

    public static List<PlayerAvatar> PlayerGetAll() => PlayerGetList();

    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");

    /// <summary>True once per interval for each owner, the first time at once.</summary>
    public static bool PerSecond(float interval, object owner)
    {
        if (NextTick.TryGetValue(owner, out float next) && Time.time < next)
        {
            return false;
        }
        NextTick[owner] = Time.time + interval;
        return true;
    }

    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target)
    {
        spring.current = spring.started ? Quaternion.Slerp(spring.current, target, spring.speed * Time.deltaTime) : target;
        spring.started = true;
        return spring.current;
    }

    // The plug-in always passes false for the sight check, and this stand-in has no other form.
    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position, bool raycastCheck)
    {
        PlayerAvatar nearest = null;
        float best = range;
        foreach (PlayerAvatar player in PlayerGetList())
        {
            float d = Vector3.Distance(player.transform.position, position);
            if (!player.isDisabled && d <= best)
            {
                nearest = player;
                best = d;
            }
        }
        return nearest;
    }

    /// <summary>A random level point between minDistance and maxDistance from the position.</summary>
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        return Pick(point =>
        {
            float d = Vector3.Distance(point.transform.position, position);
            return d >= minDistance && d <= maxDistance;
        });
    }

    /// <summary>
    /// A random level point whose nearest living player is between minDistance and maxDistance
    /// away. The plug-in always passes false for the last flag, and this stand-in has no other form.
    /// </summary>
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool option)
    {
        return Pick(point =>
        {
            float d = NearestPlayerDistance(point.transform.position);
            return d >= minDistance && d <= maxDistance;
        });
    }

    /// <summary>Of the level points at least minDistance from the position, the one furthest from every living player.</summary>
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance)
    {
        LevelPoint best = null;
        float bestDistance = -1f;
        foreach (LevelPoint point in Object.FindObjectsOfType<LevelPoint>())
        {
            float d = NearestPlayerDistance(point.transform.position);
            if (Vector3.Distance(point.transform.position, position) >= minDistance && d > bestDistance)
            {
                best = point;
                bestDistance = d;
            }
        }
        return best;
    }

    private static float NearestPlayerDistance(Vector3 position)
    {
        float nearest = float.MaxValue;
        foreach (PlayerAvatar player in PlayerGetList())
        {
            if (!player.isDisabled)
            {
                nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, position));
            }
        }
        return nearest;
    }

    private static LevelPoint Pick(System.Predicate<LevelPoint> fits)
    {
        List<LevelPoint> points = new List<LevelPoint>(Object.FindObjectsOfType<LevelPoint>()).FindAll(fits);
        return points.Count > 0 ? points[Random.Range(0, points.Count)] : null;
    }
}
