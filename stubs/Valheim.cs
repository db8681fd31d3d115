/*
 * Stand-in for the Valheim game (plain stand-ins, not the game): the ship with its throttle RPCs
 * and physics step, its effects, helm and HUD, the player and messages, localization, the network
 * objects and records, and the world's biome, ground height and water level. Public fields and
 * methods marked as host settings are for the example and the tests.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Extensions;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public GameObject m_mastObject;
    public GameObject m_sailObject;
    public GameObject m_rudderObject;
    public BoxCollider m_floatCollider;
    public ShipControlls m_shipControlls;
    public bool m_hasSail = true;
    public float m_sailForceFactor = 3f;
    public float m_backwardForce = 0.5f;
    public float m_sailForceOffset;
    /// <summary>A hull falling faster than this onto the water slams and takes m_waterImpactDamage.</summary>
    public float m_waterImpactSpeed = 4f;
    public float m_waterImpactDamage = 10f;
    public float m_waterDrag = 0.02f;

    private Speed m_speed;
    private Rigidbody m_body;
    private ZNetView m_nview;
    private IDestructible m_destructible;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_destructible = GetComponent<IDestructible>();
        m_nview.Register("Forward", RPC_Forward);
        m_nview.Register("Backward", RPC_Backward);
    }

    public Speed GetSpeedSetting() => m_speed;
    public void Forward() => m_nview.InvokeRPC("Forward");
    public void Backward() => m_nview.InvokeRPC("Backward");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Forward(long sender)
    {
        m_speed = m_speed switch
        {
            Speed.Back => Speed.Stop,
            Speed.Stop => Speed.Slow,
            Speed.Slow => Speed.Half,
            Speed.Half => Speed.Full,
            _ => m_speed
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Backward(long sender)
    {
        m_speed = m_speed switch
        {
            Speed.Full => Speed.Half,
            Speed.Half => Speed.Slow,
            Speed.Slow => Speed.Stop,
            Speed.Stop => Speed.Back,
            _ => m_speed
        };
    }

    private void FixedUpdate()
    {
        var dt = Engine.DeltaTime;
        UpdateSail(dt, m_shipControlls.HaveValidUser());
        var sailSize = m_speed switch
        {
            Speed.Back => -m_backwardForce,
            Speed.Slow => 0.25f,
            Speed.Half => 0.5f,
            Speed.Full => 1f,
            _ => 0f
        };
        m_body.linearVelocity += GetSailForce(sailSize, dt);
        UpdateWaterForce(dt);
    }

    /// <summary>The sail is set at Half and Full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSail(float dt, bool haveControllingPlayer)
    {
        if (m_sailObject) m_sailObject.SetActive(m_hasSail && m_speed >= Speed.Half);
    }

    /// <summary>A velocity change for one step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetSailForce(float sailSize, float dt) =>
        transform.forward * (sailSize * m_sailForceFactor * dt);

    /// <summary>
    /// Holds the hull at the surface, slows it a little, springs it back level and damps its
    /// spin. A hull slamming down onto the water is damaged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWaterForce(float dt)
    {
        var velocity = m_body.linearVelocity;
        if (velocity.y < -m_waterImpactSpeed)
        {
            m_destructible.Damage(new HitData { m_damage = m_waterImpactDamage });
        }
        velocity.y = 0f;
        m_body.linearVelocity = velocity * (1f - m_waterDrag * dt);
        m_body.angularVelocity = (m_body.angularVelocity +
            Vector3.Cross(transform.up, Vector3.up) * (4f * dt)) * (1f - 2f * dt);
    }
}

public class ShipEffects : MonoBehaviour
{
    public AudioSource m_sailSound;
    public GameObject m_speedWakeRoot;
    public float m_minimumWakeVel = 5f;

    private Rigidbody m_body;

    private void Awake() => m_body = GetComponentInParent<Rigidbody>();

    private void LateUpdate() => SetWake(m_body.linearVelocity.magnitude > m_minimumWakeVel, Engine.DeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetWake(bool enabled, float dt)
    {
        if (!m_speedWakeRoot) return;
        foreach (var system in m_speedWakeRoot.GetComponentsInChildren<ParticleSystem>())
        {
            var emission = system.emission;
            emission.enabled = enabled;
        }
    }
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;

    private ZNetView m_nview;
    private bool m_forwardHeld;
    private bool m_backwardHeld;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    /// <summary>Seats the player at the helm: its id goes into the boat's record.</summary>
    public void Interact(Player user)
    {
        m_nview.GetZDO().Set("user", user.GetPlayerID());
        user.m_shipControl = this;
    }

    public long GetUser() => m_nview.IsValid() ? m_nview.GetZDO().GetLong("user") : 0L;
    public bool HaveValidUser() => GetUser() != 0L && Player.GetPlayer(GetUser());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "[<color=yellow><b>E</b></color>] Steer";

    /// <summary>Called every frame by the seated player; steps the throttle once per press.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(bool forward, bool backward)
    {
        if (forward && !m_forwardHeld) m_ship.Forward();
        if (backward && !m_backwardHeld) m_ship.Backward();
        m_forwardHeld = forward;
        m_backwardHeld = backward;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();

    /// <summary>Host setting: whether the player's input is taken (no menu or chat open).</summary>
    public bool m_takeInput = true;
    internal ShipControlls m_shipControl;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_players.Add(this);
    }

    private void OnDestroy() => s_players.Remove(this);

    public static Player GetPlayer(long playerID) => s_players.Find(player => player.GetPlayerID() == playerID);
    public long GetPlayerID() => m_nview.GetZDO().m_uid;
    public long GetOwner() => m_nview.GetZDO().GetOwner();
    public Ship GetControlledShip() => m_shipControl ? m_shipControl.m_ship : null;
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(type, msg);
    private bool TakeInput() => m_takeInput;

    private void Update()
    {
        if (this != m_localPlayer || !m_shipControl) return;
        var input = TakeInput();
        m_shipControl.ApplyControlls(input && ZInput.GetButton("Forward"), input && ZInput.GetButton("Backward"));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first.</summary>
    public List<string> m_shown = new();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => m_shown.Add(text);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private GameObject m_rudderFastForward;
    private GameObject m_fullSail;

    private void Awake()
    {
        instance = this;
        m_rudderFastForward = new GameObject("RudderFastForward");
        m_fullSail = new GameObject("FullSail");
    }

    public bool IsVisible() => true;

    private void Update()
    {
        if (Player.m_localPlayer) UpdateShipHud(Player.m_localPlayer, Engine.DeltaTime);
    }

    /// <summary>Both full-speed indicators show at Full only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShipHud(Player player, float dt)
    {
        var ship = player.GetControlledShip();
        var full = ship && ship.GetSpeedSetting() == Ship.Speed.Full;
        m_rudderFastForward.SetActive(full);
        m_fullSail.SetActive(full);
    }
}

public sealed class Localization
{
    private readonly Dictionary<string, Dictionary<string, string>> m_words = new();
    private string m_language = "English";

    public static Localization instance { get; } = new();

    /// <summary>Host setting: the selected language.</summary>
    public void SetLanguage(string language) => m_language = language;

    internal void AddWord(string language, string key, string text)
    {
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new();
        words[key] = text;
    }

    /// <summary>Replaces each $key with its word in the selected language; unknown keys stay.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", match =>
        m_words.TryGetValue(m_language, out var words) &&
        words.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Host setting: the record the next placed object is loaded from, as from a save.</summary>
    public static ZDO m_initZDO;

    [NonSerialized] private Dictionary<string, Delegate> m_functions = new();
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(name.Replace("(Clone)", "").GetStableHashCode());
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.instance.GetUID();
    public ZDO GetZDO() => m_zdo;
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>Runs the owner's registered handler, with this peer's id as the sender.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var function))
        {
            function.DynamicInvoke([ZNet.instance.GetUID(), .. parameters]);
        }
    }
}

public sealed class ZDO
{
    private readonly Dictionary<string, object> m_values = new();
    internal int m_prefab;
    private long m_owner;

    public long m_uid;
    public bool Persistent { get; set; } = true;

    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var value) ? (bool)value : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out var value) ? (long)value : defaultValue;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;

    /// <summary>Overwrites this record with the incoming record's values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZDO incoming)
    {
        foreach (var (name, value) in incoming.m_values) m_values[name] = value;
    }
}

public sealed class ZDOMan
{
    private static long s_nextUid = 1L;
    private readonly Dictionary<long, ZDO> m_objectsByID = new();
    /// <summary>The records whose sectors are marked dirty, to be saved and sent again.</summary>
    public List<ZDO> m_dirtySectors = new();

    public static ZDOMan instance;

    public ZDO CreateNewZDO(int prefab)
    {
        var zdo = new ZDO { m_uid = s_nextUid++, m_prefab = prefab };
        zdo.SetOwner(ZNet.instance.GetUID());
        return m_objectsByID[zdo.m_uid] = zdo;
    }

    public ZDO GetZDO(long id) => m_objectsByID.GetValueOrDefault(id);
    public void SetDirtySector(ZDO zdo) => m_dirtySectors.Add(zdo);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Host settings: a dedicated server, and this peer's id.</summary>
    public bool m_dedicated;
    public long m_uid = 1L;

    private void Awake() => instance = this;

    public bool IsDedicated() => m_dedicated;
    public long GetUID() => m_uid;
}

public sealed class WorldGenerator
{
    public struct BiomeSector
    {
        public Heightmap.Biome Biome;
    }

    public static WorldGenerator instance;
    /// <summary>Host setting: the biome at a point.</summary>
    public Func<Vector3, Heightmap.Biome> m_biomeAt = _ => Heightmap.Biome.Meadows;

    public BiomeSector GetBiomeSector(Vector3 point, bool checkCache) => new() { Biome = m_biomeAt(point) };
}

public sealed class Heightmap
{
    public enum Biome { None = 0, Meadows = 1, Ocean = 256 }

    /// <summary>Host setting: the ground height at a point; without it no height can be read.</summary>
    public static Func<Vector3, float> m_groundAt;

    public static bool GetHeight(Vector3 point, out float height)
    {
        height = m_groundAt?.Invoke(point) ?? 0f;
        return m_groundAt != null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;
}

public static class ZInput
{
    private static readonly HashSet<string> s_held = new();

    /// <summary>Host setting: holds or releases a button.</summary>
    public static void SetButton(string name, bool held)
    {
        if (held) s_held.Add(name);
        else s_held.Remove(name);
    }

    public static bool GetButton(string name) => s_held.Contains(name);
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public float m_damage;
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public GameObject m_new;
    public float m_health = 100f;

    public void Damage(HitData hit) => m_health -= hit.m_damage;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public class Requirement
    {
        public string m_resItem;
        public int m_amount;
    }

    public string m_name;
    public string m_description;
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}
