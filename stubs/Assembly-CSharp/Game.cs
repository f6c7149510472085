// Stand-in for the game's own types (Assembly-CSharp), public as a modding build sees them, with only
// the members the plugins and the other stand-ins use. The world is what a host puts into these
// fields; the few methods keep the game's plain effects. Every method a plugin patches carries
// NoInlining: the runtime here inlines small methods, and a patch on an inlined method is skipped.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() => Instance = this;

    /// <summary>The game's own save values are not modelled here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues() { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    /// <summary>How many scan presses the game's handler has run.</summary>
    public int scansPerformed;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingScan_performed(object context) => scansPerformed++;
}

public class SelectableLevel
{
    public string PlanetName = "";
    public string sceneName = "";
    public string riskLevel = "";
}

public class TerminalNode
{
    public int itemCost;
}

public class UnlockableItem
{
    public int unlockableType;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool inStorage;
    public TerminalNode shopSelectionNode;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public bool shipHasLanded;
    public bool inShipPhase = true;
    public SelectableLevel currentLevel = new SelectableLevel();
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public UnlockablesList unlockablesList = new UnlockablesList();
    public bool firingPlayersCutsceneRunning;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>The crew is fired after a missed quota: the firing cutscene begins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FirePlayersAfterDeadlineClientRpc(int[] endGameStats) => firingPlayersCutsceneRunning = true;
}

public class TimeOfDay : MonoBehaviour
{
    public int quotaFulfilled;
    public int profitQuota = 130;
}

public class Item
{
    public string itemName = "";
    public bool isScrap;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInShipRoom;
    public PlayerControllerB playerHeldBy;
}

public class EnemyType
{
    public string enemyName = "";
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType = new EnemyType();
    public int enemyHP = 3;
    public bool isEnemyDead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) isEnemyDead = true;
    }
}

public class InteractTrigger : MonoBehaviour
{
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Transform playerTransform) { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public int health = 100;
        public bool criticallyInjured;
        public float sprintMeter = 1f;
        public Camera gameplayCamera;
        public QuickMenuManager quickMenuManager;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            health -= damageNumber;
            criticallyInjured = health < 10;
            if (health <= 0) KillPlayer(Vector3.zero);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity)
        {
            health = 0;
            isPlayerDead = true;
        }
    }
}
