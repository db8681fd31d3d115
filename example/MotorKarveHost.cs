/*
 * The host's part, which Valheim and BepInEx would do: starts the stand-in world, loads the plugin
 * on a GameObject, starts the scene so the vanilla prefabs become available, places boats, seats
 * the local player at a helm, and plays the player's key presses frame by frame.
 */
using System;
using System.Globalization;
using System.Linq;
using MotorKarveMod;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MotorKarveExample;

public sealed class MotorKarveHost : IDisposable
{
    public const string MotorKarve = "VE_MotorKarve";
    private readonly GameObject plugin;
    private int messagesSeen;

    /// <summary>Starts the world and loads the plugin; the language is the one selected in the game.</summary>
    public MotorKarveHost(string language = "English", bool graphics = true)
    {
        Engine.Reset();
        SystemInfo.graphicsDeviceType = graphics ? GraphicsDeviceType.Vulkan : GraphicsDeviceType.Null;
        Localization.instance.SetLanguage(language);
        var world = new GameObject("World");
        Net = world.AddComponent<ZNet>();
        world.AddComponent<ZoneSystem>();
        world.AddComponent<MessageHud>();
        world.AddComponent<Hud>();
        ZDOMan.instance = new ZDOMan();
        WorldGenerator.instance = new WorldGenerator { m_biomeAt = BiomeAt };
        Heightmap.m_groundAt = GroundAt;
        plugin = new GameObject("BepInEx");
        plugin.AddComponent<MotorKarvePlugin>();
    }

    public ZNet Net { get; }
    public Player Player { get; private set; }

    /// <summary>
    /// Ahead of a boat placed at the origin, heading +z: shallow coast, deep Ocean, shallow Ocean,
    /// deep Ocean again, then water outside the Ocean. The water level is 30.
    /// </summary>
    public static float GroundAt(Vector3 point) => point.z switch
    {
        < 20f => 28f,
        < 150f => 20f,
        < 170f => 27f,
        _ => 20f
    };

    public static Heightmap.Biome BiomeAt(Vector3 point) =>
        point.z < 300f ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;

    public void StartScene() => new GameObject("Scene").AddComponent<ZNetScene>();

    /// <summary>Starts the scene, places the motor karve at the origin and seats the player at its helm.</summary>
    public Ship Launch()
    {
        StartScene();
        var boat = Place(MotorKarve, Vector3.zero);
        Seat(boat);
        return boat;
    }

    /// <summary>Places a registered prefab, loaded from the given record when there is one.</summary>
    public Ship Place(string prefab, Vector3 position, ZDO record = null)
    {
        ZNetView.m_initZDO = record;
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity)
            .GetComponent<Ship>();
    }

    /// <summary>Seats the local player, made on first use, at the ship's helm.</summary>
    public void Seat(Ship ship)
    {
        if (!Player)
        {
            var character = new GameObject("Player");
            character.AddComponent<ZNetView>();
            Player = Player.m_localPlayer = character.AddComponent<Player>();
        }
        ship.m_shipControlls.Interact(Player);
    }

    /// <summary>Plays one action: forward, back, run (a press of each) or wait SECONDS.</summary>
    public void Play(string action)
    {
        var words = action.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "forward": Press("Forward"); break;
            case "back": Press("Backward"); break;
            case "run": Press("Run"); break;
            case "wait": Wait(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
            default: throw new ArgumentException($"Unknown action: {action}");
        }
    }

    public void Wait(float seconds)
    {
        for (var frame = 0; frame < Math.Round(seconds / Engine.DeltaTime); frame++) Engine.Step();
    }

    private static void Press(string button)
    {
        ZInput.SetButton(button, true);
        Engine.Step();
        ZInput.SetButton(button, false);
        Engine.Step();
    }

    /// <summary>The ship's speed along its heading.</summary>
    public static float Forward(Ship ship) =>
        Vector3.Dot(ship.GetComponent<Rigidbody>().linearVelocity, ship.transform.forward);

    /// <summary>What the player at the ship's helm sees, with the messages shown since the last report.</summary>
    public string Report(Ship ship)
    {
        var setting = ship.GetSpeedSetting();
        Heightmap.GetHeight(ship.transform.position, out var ground);
        var glow = ship.transform.Find("Bow lantern/Lantern glow");
        var messages = MessageHud.instance.m_shown.Skip(messagesSeen).ToList();
        messagesSeen += messages.Count;
        return string.Format(CultureInfo.InvariantCulture,
            "speed {0}, forward {1:F1}, depth {2:F1}, lantern {3}\n  hover: {4}\n  messages: {5}",
            setting > Ship.Speed.Full ? "Ocean gear" : setting.ToString(), Forward(ship),
            ZoneSystem.instance.m_waterLevel - ground, glow && glow.gameObject.activeSelf ? "lit" : "dark",
            ship.m_shipControlls.GetHoverText().Replace("\n", " / "), string.Join(" | ", messages));
    }

    /// <summary>Unloads the plugin, as the game does on quit.</summary>
    public void Dispose() => Object.DestroyImmediate(plugin);
}
