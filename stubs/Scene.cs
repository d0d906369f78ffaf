// Stand-in for the running game and engine: the one place that builds the game's singletons (player,
// map with its two images, ZNet, ZDOMan, ZNetScene, ZoneSystem, Hud) and plays a frame, so the example
// host and the tests set the scene the same way. Time runs on across scenes, as it does in a game.
using UnityEngine;
using UnityEngine.UI;

public static class Scene
{
    public const float FrameSeconds = 0.1f;

    public static Player Player;
    public static Minimap Map;

    // A new world with the player standing at the origin, outdoors, as a client.
    public static void Build()
    {
        foreach (var behaviour in MonoBehaviour.Running.ToArray()) Object.Destroy(behaviour.gameObject);
        Physics.Solids.Clear();
        Input.Pressed.Clear();
        Input.Held.Clear();
        Console.m_visible = Menu.m_visible = TextInput.m_visible = false;
        Chat.instance = new Chat();
        Menu.instance = new Menu();
        ZInput.pointerPosition = Vector3.zero;

        Player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Hud.instance = new GameObject("Hud").AddComponent<Hud>();
        Hud.instance.m_rootObject = new GameObject("HudRoot");

        Map = Minimap.instance = new GameObject("_GameMain").AddComponent<Minimap>();
        var small = new GameObject("small", typeof(RectTransform));
        Map.m_mapImageSmall = MapImage(small.transform, new Vector2(1750f, 920f), 256f);
        var large = new GameObject("large", typeof(RectTransform));
        Map.m_mapImageLarge = MapImage(large.transform, new Vector2(Screen.width / 2f, Screen.height / 2f), 1000f);
        Map.m_mapImageLarge.gameObject.SetActive(false);

        ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
        ZDOMan.instance = new ZDOMan(1234567L);
        ZNetScene.instance = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        ZoneSystem.instance = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
    }

    private static RawImage MapImage(Transform frame, Vector2 screenCentre, float size)
    {
        var image = new GameObject("map", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        image.transform.SetParent(frame, false);
        image.rectTransform.sizeDelta = new Vector2(size, size);
        image.transform.position = new Vector3(screenCentre.x, screenCentre.y, 0f);
        return image;
    }

    // One frame, as the engine plays it: time moves on, every behaviour's Update runs, then OnGUI;
    // the keys pressed for this frame are let go.
    public static void Frame()
    {
        Time.time += FrameSeconds;
        SendToActive("Update");
        GUI.Drawn.Clear();
        SendToActive("OnGUI");
        Input.Pressed.Clear();
        Input.mouseScrollDelta = Vector2.zero;
    }

    private static void SendToActive(string method)
    {
        foreach (var behaviour in MonoBehaviour.Running.ToArray())
            if (behaviour.enabled && behaviour.gameObject.activeSelf) behaviour.Send(method);
    }

    // A key pressed in the next frame, which is played.
    public static void Press(KeyCode key)
    {
        Input.Pressed.Add(key);
        Frame();
    }

    public static void Wait(float seconds)
    {
        for (var t = 0f; t < seconds - 0.001f; t += FrameSeconds) Frame();
    }

    // Walks in a straight line, facing the way it goes, one frame at a time.
    public static void Walk(float x, float z, float seconds)
    {
        var from = Player.transform.position;
        var to = new Vector3(x, from.y, z);
        var way = to - from;
        Player.transform.eulerAngles = new Vector3(0f, Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg, 0f);
        way.Normalize();
        Player.m_lookDir = way;
        var frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameSeconds));
        for (var i = 1; i <= frames; i++)
        {
            Player.transform.position = from + (to - from) * ((float)i / frames);
            Frame();
        }
    }

    // A solid box from the ground to 4 m up, between two corners.
    public static void Wall(float x1, float z1, float x2, float z2)
    {
        Physics.Solids.Add((new Vector3(Mathf.Min(x1, x2), 0f, Mathf.Min(z1, z2)), new Vector3(Mathf.Max(x1, x2), 4f, Mathf.Max(z1, z2))));
    }

    public static void Location(string prefab, float x, float z)
    {
        var location = new ZoneSystem.LocationInstance
        {
            m_location = new ZoneSystem.ZoneLocation { m_prefabName = prefab },
            m_position = new Vector3(x, 0f, z),
            m_placed = true,
        };
        ZoneSystem.instance.m_locationInstances[new Vector2(x, z)] = location;
    }

    // A rock: its prefab (with MineRock5) known to ZNetScene, its object in the world, and its ZDO.
    public static MineRock5 Rock(string prefab, float x, float z)
    {
        var hash = prefab.GetStableHashCode();
        if (ZNetScene.instance.GetPrefab(hash) == null)
            ZNetScene.instance.m_namedPrefabs[hash] = new GameObject(prefab, typeof(MineRock5));
        var rock = new GameObject(prefab + "(Clone)", typeof(MineRock5)).GetComponent<MineRock5>();
        rock.transform.position = new Vector3(x, 0f, z);
        ZDOMan.instance.CreateNewZDO(rock.transform.position, hash);
        return rock;
    }

    // A cartographer's table whose ZDO holds that many bytes of map data.
    public static ZDO Table(float x, float z, int bytes)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), "piece_cartographytable".GetStableHashCode());
        zdo.Set(ZDOVars.s_data, new byte[bytes]);
        return zdo;
    }

    // The child of that name, or null.
    public static Transform Child(Transform parent, string name)
    {
        for (var i = 0; i < parent.childCount; i++)
            if (parent.GetChild(i).gameObject.name == name) return parent.GetChild(i);
        return null;
    }

    // The trail segments shown over a map image.
    public static System.Collections.Generic.List<Image> Segments(RawImage map)
    {
        var shown = new System.Collections.Generic.List<Image>();
        var holder = Child(map.transform, "MapHeimTrail");
        for (var i = 0; holder != null && i < holder.childCount; i++)
            if (holder.GetChild(i).gameObject.activeSelf) shown.Add(holder.GetChild(i).gameObject.GetComponent<Image>());
        return shown;
    }

    // Points the mouse at a world point on the big map.
    public static void PointAt(float x, float z)
    {
        ZInput.pointerPosition = Map.WorldToScreenPoint(new Vector3(x, 0f, z));
    }
}
