// Stand-in for the game itself, not the game: the classes, members and level objects that src/ and
// the example use, the HUD's sliding panels and an enemy's respawn countdown in their plainest form.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A HUD panel sliding between its shown and hidden spots; Show in a frame wins over Hide,
/// and a panel on which neither is called rests at its shown spot.</summary>
public class SemiUI : MonoBehaviour
{
    private const float Speed = 6000f;
    public List<GameObject> doNotDisable;
    public bool animateTheEntireObject;
    public Vector2 showPosition;
    public Vector2 hidePosition;
    private Vector2 currentPosition;
    private bool showCalled;
    private bool hideCalled;

    protected virtual void Start() => currentPosition = transform.localPosition;

    protected virtual void Update()
    {
        var target = showCalled || !hideCalled ? showPosition : hidePosition;
        showCalled = hideCalled = false;
        var distance = (float)System.Math.Sqrt((target - currentPosition).sqrMagnitude);
        var step = Speed * Time.deltaTime;
        currentPosition = distance <= step ? target : currentPosition + (target - currentPosition) * (step / distance);
        transform.localPosition = currentPosition;
    }

    protected virtual void OnDestroy() { }
    public void Show() => showCalled = true;
    public void Hide() => hideCalled = true;
}

public static class SemiFunc
{
    /// <summary>
    /// Always true in this stub, whereas the game answers by which level is loaded.
    /// </summary>
    public static bool RunIsLevel() => true;

    // The screen is the UI here, without letterboxing.
    public static Vector2 UIMousePosToUIPos(Vector2 position) => position;
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    private void Awake() => instance = this;
}

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;
    public RawImage overlayRawImage;
    private void Awake() => instance = this;
}

public class CameraOverlay : MonoBehaviour
{
    public static CameraOverlay instance;
    private void Awake() => instance = this;
}

public class HealthUI : MonoBehaviour { }

public class BigMessageUI : MonoBehaviour { }

public class StatsUI : MonoBehaviour
{
    public GameObject scanlineObject;
}

public class LevelUI : MonoBehaviour
{
    public static LevelUI instance;
    public Transform transformOffset;
    public GameObject objectMoon;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => transformOffset.localPosition = new Vector3(0f, 0f, 0f);
}

public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    /// <summary>The player's input: the map tool is held up.</summary>
    public bool held;
    private bool active;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => active = held;
}

/// <summary>The menu page; its object is active while the menu is open.</summary>
public class MenuPage : MonoBehaviour
{
    public static MenuPage instance;
    private void Awake() => instance = this;
    private void Update() => LockAndHide();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LockAndHide() { }
}

public class EnemyDirector : MonoBehaviour
{
    private static int nextViewId = 1001;
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public float respawnMultiplier = 1f;
    public float levelFactor = 1f;
    private void Awake() => instance = this;

    /// <summary>Places a new, spawned enemy in the level with the next photon view id.</summary>
    public EnemyParent Spawn(EnemyParent.Difficulty difficulty, string enemyName)
    {
        var enemy = new GameObject(enemyName).AddComponent<EnemyParent>();
        enemy.transform.parent = transform;
        enemy.photonView = enemy.gameObject.AddComponent<PhotonView>();
        enemy.photonView.ViewID = nextViewId++;
        enemy.difficulty = difficulty;
        enemy.enemyName = enemyName;
        enemy.Spawned();
        enemiesSpawned.Add(enemy);
        return enemy;
    }

    /// <summary>
    /// Empty in this stub; in the game it sends enemies within the radius to investigate the
    /// position.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius) { }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    private static readonly System.Random random = new System.Random(1);
    public Difficulty difficulty;
    public string enemyName;
    public PhotonView photonView;
    public float despawnedTimeMin = 60f;
    public float despawnedTimeMax = 120f;
    public bool killed;
    private bool spawned;
    private float despawnedTimer;

    internal void Spawned() => spawned = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC() => spawned = true;

    /// <summary>Leaves the level; on the master the countdown starts, three times as long after a kill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnRPC(bool killed)
    {
        spawned = false;
        this.killed = killed;
        if (!PhotonNetwork.IsMasterClient)
            return;
        var director = EnemyDirector.instance;
        despawnedTimer = (despawnedTimeMin + (float)random.NextDouble() * (despawnedTimeMax - despawnedTimeMin))
            * director.respawnMultiplier * director.levelFactor * (killed ? 3f : 1f);
    }

    private void Update()
    {
        if (!spawned && PhotonNetwork.IsMasterClient && (despawnedTimer -= Time.deltaTime) <= 0f)
            SpawnRPC();
    }
}

/// <summary>Builds the level: the HUD, the level UI, the map tool, the menu and the director.</summary>
public class LevelGenerator : MonoBehaviour
{
    private static GameObject level;

    public static void Generate()
    {
        if (level)
            Object.DestroyImmediate(level);
        level = new GameObject("Level");
        var root = level.transform;

        var canvas = Child("HUD Canvas", root);
        canvas.AddComponent<HUDCanvas>();
        ((RectTransform)canvas.transform).rect = new Rect(-480f, -270f, 960f, 540f);
        var hud = Child("Game Hud", Child("HUD", canvas.transform).transform).transform;

        var health = Text("Health", hud, new Vector3(-380f, 230f, 0f), 20f);
        health.AddComponent<HealthUI>();
        Child("Health Bar", health.transform);
        Child("Health Icon", health.transform);

        var message = Text("Big Message", hud, new Vector3(0f, 120f, 0f), 30f);
        message.AddComponent<BigMessageUI>();
        Child("Scanlines", message.transform);

        var stats = Text("Stats", hud, new Vector3(380f, 0f, 0f), 20f);
        Text("StatsNumbers", stats.transform, new Vector3(0f, 0f, 0f), 20f);
        Text("Upgrades Header", stats.transform, new Vector3(0f, 60f, 0f), 24f);
        stats.AddComponent<StatsUI>().scanlineObject = Child("Scanline", stats.transform);

        Child("Render Texture Main", root).AddComponent<RenderTextureMain>().overlayRawImage =
            Child("Overlay", root).AddComponent<RawImage>();
        Child("Camera Overlay", root).AddComponent<CameraOverlay>();
        var levelUI = Child("Level UI", root).AddComponent<LevelUI>();
        levelUI.transformOffset = Child("Offset", levelUI.transform).transform;
        levelUI.objectMoon = Child("Moon", levelUI.transformOffset);
        Child("Line", levelUI.objectMoon.transform);
        Child("Map Tool", root).AddComponent<MapToolController>();
        var menu = Child("Menu Page", root);
        menu.AddComponent<MenuPage>();
        menu.SetActive(false);
        Child("Enemy Director", root).AddComponent<EnemyDirector>();
        Child("Level Generator", root).AddComponent<LevelGenerator>().GenerateDoneApply();
    }

    private static GameObject Child(string name, Transform parent)
    {
        var child = new GameObject(name);
        child.transform.parent = parent;
        return child;
    }

    private static GameObject Text(string name, Transform parent, Vector3 position, float fontSize)
    {
        var child = Child(name, parent);
        child.transform.localPosition = position;
        child.AddComponent<TextMeshProUGUI>().fontSize = fontSize;
        return child;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateDoneApply() { }
}
