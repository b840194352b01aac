// Stand-in for the host game's enemies: AI interval, movement, node search, sight, touch, hits and death; a vanilla roamer.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[Serializable]
public class EnemyBehaviourState
{
    public string name;
}

[Serializable]
public class AISearchRoutine
{
    public float searchWidth = 200f;
    public bool randomized, inProgress;
    public Vector3 startOfSearch;
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie, canBeDestroyed, destroyOnDeath, canBeStunned, isOutsideEnemy, disableAnimatorWhenFar, canSeeThroughFog;
    public float stunTimeMultiplier, doorSpeedMultiplier, PowerLevel, pushPlayerForce, pushPlayerDistance, loudnessMultiplier, timeToPlayAudio;
    public int MaxCount;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public AudioSource creatureVoice, creatureSFX;
    public int enemyHP = 3;
    public float AIIntervalTime = 0.2f, updatePositionThreshold = 1f, syncMovementSpeed = 0.2f, exitVentAnimationTime = 1f;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public EnemyBehaviourState currentBehaviourState;
    public AISearchRoutine currentSearch;
    public bool isEnemyDead, isOutside, movingTowardsTargetPlayer, moveTowardsDestination, inSpecialAnimation;
    public PlayerControllerB targetPlayer;
    public Vector3 destination, serverPosition;
    public GameObject[] allAINodes;
    protected NavMeshPath path1 = new NavMeshPath();
    private float aiTimer;

    public virtual void Start()
    {
        SetEnemyOutside(enemyType.isOutsideEnemy);
        serverPosition = transform.position;
    }

    public virtual void Update()
    {
        if (isEnemyDead || !IsOwner)
            return;
        if (movingTowardsTargetPlayer && targetPlayer != null)
            destination = targetPlayer.transform.position;
        aiTimer -= Time.deltaTime;
        if (aiTimer > 0f)
            return;
        aiTimer = AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval()
    {
        // A special animation (a grab, eating) holds the enemy where it is.
        if (inSpecialAnimation || !agent.enabled)
            return;
        var s = currentSearch;
        if (s != null && s.inProgress && (s.currentTargetNode == null || Vector3.Distance(transform.position, s.currentTargetNode.transform.position) < 2f))
            NextSearchNode(s);
        if (moveTowardsDestination)
            agent.SetDestination(destination);
    }

    public override void OnDestroy()
    {
        RoundManager.Instance.SpawnedEnemies.Remove(this);
        base.OnDestroy();
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = outside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        currentSearch = newSearch ?? currentSearch ?? new AISearchRoutine();
        currentSearch.startOfSearch = startOfSearch;
        currentSearch.unsearchedNodes.Clear();
        currentSearch.currentTargetNode = null;
        currentSearch.inProgress = true;
        NextSearchNode(currentSearch);
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        search.inProgress = false;
        if (!clear)
            return;
        search.unsearchedNodes.Clear();
        search.currentTargetNode = null;
    }

    void NextSearchNode(AISearchRoutine s)
    {
        // Every node within searchWidth of the start is visited once, then the search begins again.
        if (s.unsearchedNodes.Count == 0)
            s.unsearchedNodes = allAINodes.Where(n => n != null && Vector3.Distance(n.transform.position, s.startOfSearch) <= s.searchWidth).ToList();
        if (s.unsearchedNodes.Count == 0)
        {
            s.inProgress = false;
            return;
        }
        var next = s.randomized
            ? s.unsearchedNodes[UnityEngine.Random.Range(0, s.unsearchedNodes.Count)]
            : s.unsearchedNodes.OrderBy(n => Vector3.Distance(n.transform.position, transform.position)).First();
        s.unsearchedNodes.Remove(next);
        s.currentTargetNode = next;
        SetDestinationToPosition(next.transform.position);
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath && !(agent.CalculatePath(position, path1) && path1.status == NavMeshPathStatus.PathComplete))
            return false;
        destination = position;
        moveTowardsDestination = true;
        return true;
    }

    // checkInAnimationWithEnemy: a player already held in an animation by an enemy is no target.
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkInAnimationWithEnemy = false)
    {
        return playerScript.isPlayerControlled && !playerScript.isPlayerDead
            && !(cannotBeInShip && playerScript.isInHangarShipRoom)
            && (overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside)
            && !(checkInAnimationWithEnemy && playerScript.inAnimationWithEnemy != null);
    }

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        var from = overrideEye != null ? overrideEye : eye;
        Vector3 to = objectPosition - from.position;
        float d = to.magnitude;
        if (d > range || (d > proximityAwareness && Vector3.Angle(from.forward, to) > width / 2f))
            return false;
        // Only room geometry (layer 8) blocks sight.
        return !Physics.Raycast(from.position, to.normalized, d, 256, QueryTriggerInteraction.Ignore);
    }

    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        var p = other.GetComponent<PlayerControllerB>();
        if (isEnemyDead || inKillAnimation || p == null || !p.isPlayerControlled || p.isPlayerDead)
            return null;
        return overrideIsInsideFactoryCheck || p.isInsideFactory != isOutside ? p : null;
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (currentSearch != null)
            StopSearch(currentSearch);
        agent.enabled = false;
        if (destroy)
            NetworkObject.Despawn();
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        KillEnemy(overrideDestroy || enemyType.destroyOnDeath);
    }

    /// <summary>
    /// Runs KillEnemy at once on whoever calls it, whereas the game's ServerRpc sends the call to
    /// the server.
    /// </summary>
    public void KillEnemyServerRpc(bool destroy)
    {
        KillEnemy(destroy);
    }
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    // Stands in for the engine's trigger-stay message: every player collider touching this trigger.
    void Update()
    {
        var b = GetComponent<Collider>().bounds;
        float r = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z));
        foreach (var c in Physics.OverlapSphere(b.center, r, 1 << 3, QueryTriggerInteraction.Ignore))
            mainScript.OnCollideWithPlayer(c);
    }

    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

// The vanilla enemy: roams the nodes of its side, loses HP to hits and dies at 0.
public class RoamerAI : EnemyAI
{
    public override void Start()
    {
        base.Start();
        StartSearch(transform.position);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
            return;
        enemyHP -= force;
        if (enemyHP <= 0)
            KillEnemyOnOwnerClient();
    }
}

public static partial class GameActors
{
    public static EnemyType MakeVanillaEnemy()
    {
        var t = ScriptableObject.CreateInstance<EnemyType>();
        t.name = t.enemyName = "Crawler";
        t.canDie = true;
        var go = Template("Crawler");
        go.tag = "Enemy";
        go.layer = 19;
        go.AddComponent<NetworkObject>();
        var agent = go.AddComponent<NavMeshAgent>();
        agent.speed = 3f;
        var eye = new GameObject("Eye").transform;
        eye.SetParent(go.transform, false);
        eye.localPosition = new Vector3(0f, 0.8f, 0.3f);
        var touch = new GameObject("Collision") { tag = "Enemy", layer = 19 };
        touch.transform.SetParent(go.transform, false);
        var box = touch.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = Vector3.up * 0.5f;
        box.size = new Vector3(1f, 1f, 1.2f);
        var ai = go.AddComponent<RoamerAI>();
        ai.enemyType = t;
        ai.agent = agent;
        ai.eye = eye;
        ai.currentSearch = new AISearchRoutine();
        touch.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        t.enemyPrefab = go;
        return t;
    }
}
