// Stand-in for the game's own classes (global namespace), which can't be had here: only the members
// that src/ calls. Messages are printed and kept; pins are kept and searched; the big map maps screen
// points to the world from where its image sits; ZDOs keep their prefab, position and byte arrays.
// There is no network: nothing is sent to anyone. Scene.cs builds the singletons.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour { }

public class Player : Character
{
    public static Player m_localPlayer;

    public readonly List<string> m_messages = new List<string>();
    public bool m_interior;
    public Vector3 m_lookDir = Vector3.forward;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        var line = "[" + type + "] " + msg;
        m_messages.Add(line);
        System.Console.WriteLine(line);
    }

    public bool InInterior() { return m_interior; }
    public Vector3 GetLookDir() { return m_lookDir; }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class HitData
{
    public Character m_attacker;

    public Character GetAttacker() { return m_attacker; }
}

public class MineRock5 : MonoBehaviour
{
    // The rock's own damage and drops are the game's; the plug-in only patches in after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }
}

public class MineRock : MonoBehaviour { }
public class Destructible : MonoBehaviour { }

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;

    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_smallZoom = 0.01f;
    public float m_largeZoom = 0.1f;
    public readonly List<PinData> m_pins = new List<PinData>();

    // The big map is open while its image is shown.
    public static bool IsOpen() { return instance != null && instance.m_mapImageLarge.gameObject.activeSelf; }

    // 16 screen pixels of the big map, in metres.
    public float PinInteractRadius
    {
        get { return 16f / m_mapImageLarge.rectTransform.rect.width * m_mapImageLarge.uvRect.width * WorldSize; }
    }

    private float WorldSize { get { return m_textureSize * m_pixelSize; } }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    // The nearest pin within radius on the ground plane, or null.
    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        var bestDistance = radius;
        foreach (var pin in m_pins)
        {
            var d = new Vector2(pin.m_pos.x - pos.x, pin.m_pos.z - pos.z).magnitude;
            if (d < bestDistance) { best = pin; bestDistance = d; }
        }
        return best;
    }

    // A screen point over the big map's image, to the world: through the part of the map texture
    // (uvRect) that the image shows.
    public Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        var rt = m_mapImageLarge.rectTransform;
        var uv = m_mapImageLarge.uvRect;
        var u = uv.x + ((screen.x - rt.position.x) / rt.rect.width + 0.5f) * uv.width;
        var v = uv.y + ((screen.y - rt.position.y) / rt.rect.height + 0.5f) * uv.height;
        return new Vector3((u - 0.5f) * WorldSize, 0f, (v - 0.5f) * WorldSize);
    }

    // The inverse, for the host's pointer.
    public Vector3 WorldToScreenPoint(Vector3 world)
    {
        var rt = m_mapImageLarge.rectTransform;
        var uv = m_mapImageLarge.uvRect;
        var u = world.x / WorldSize + 0.5f;
        var v = world.z / WorldSize + 0.5f;
        return new Vector3(rt.position.x + ((u - uv.x) / uv.width - 0.5f) * rt.rect.width,
                           rt.position.y + ((v - uv.y) / uv.height - 0.5f) * rt.rect.height, 0f);
    }

    // Each frame both maps centre on the player, the small one at m_smallZoom; the big one holds still
    // while it is open.
    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        var p = Player.m_localPlayer.transform.position;
        m_mapImageSmall.uvRect = View(p, m_smallZoom);
        if (!IsOpen()) m_mapImageLarge.uvRect = View(p, m_largeZoom);
    }

    private Rect View(Vector3 centre, float zoom)
    {
        return new Rect(centre.x / WorldSize + 0.5f - zoom / 2f, centre.z / WorldSize + 0.5f - zoom / 2f, zoom, zoom);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer;

    public bool IsServer() { return m_isServer; }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, byte[]> _byteArrays = new Dictionary<int, byte[]>();
    private int _prefab;
    private Vector3 _position;
    private long _owner;

    public int GetPrefab() { return _prefab; }
    public void SetPrefab(int prefab) { _prefab = prefab; }
    public Vector3 GetPosition() { return _position; }
    public void SetPosition(Vector3 position) { _position = position; }
    public long GetOwner() { return _owner; }
    public void SetOwner(long uid) { _owner = uid; }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return _byteArrays.TryGetValue(hash, out var value) ? value : defaultValue;
    }

    public void Set(int hash, byte[] value) { _byteArrays[hash] = value; }
}

public class ZDOMan
{
    public static ZDOMan instance;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long _sessionID;
    private uint _nextID = 1;

    public ZDOMan(long sessionID) { _sessionID = sessionID; }

    public static long GetSessionID() { return instance._sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(_sessionID, _nextID++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    // Sends the object to the clients at once; there are none here.
    public void ForceSendZDO(ZDOID id) { }
}

public static class ZDOVars
{
    public static readonly int s_data = "data".GetStableHashCode();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null; }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;

    // By where each stands.
    public readonly Dictionary<Vector2, LocationInstance> m_locationInstances = new Dictionary<Vector2, LocationInstance>();
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

// Whether each of these is up and taking typed keys; the host sets them.
public class Console
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class Chat
{
    public static Chat instance;

    public bool m_focus;

    public bool HasFocus() { return m_focus; }
}

public class Menu
{
    public static Menu instance;
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public static class ZInput
{
    // Where the mouse is, in screen pixels.
    public static Vector3 pointerPosition;
}

public static class Utils
{
    // The prefab's name: an instance's name less "(Clone)".
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class StringExtensionMethods
{
    // A hash that is the same on every run and machine (FNV-1a), unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            var hash = 2166136261u;
            foreach (var c in str) hash = (hash ^ c) * 16777619u;
            return (int)hash;
        }
    }
}
