/*
 * Builds a scene around one NMSMapping component and fills its private fields by reflection, as
 * the engine's serializer would: the UI objects, cursors, camera, cursor textures and marker
 * prefabs. It then sends Awake to every object. Run turns each typed line into a focus change, a
 * field or dropdown value, a message to NMSMapping or held keys, and then steps one or more
 * frames. Frame sends Start to objects seen for the first time, then FixedUpdate and Update, and
 * removes destroyed objects last. A click waits in m_click until the next frame turns it into
 * mouse input. Screen reads the texts, cursors and markers back as lines of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Does the engine's part: builds the scene the scripts expect, runs the frames, turns typed
/// commands into the user's input and prints what the screen shows.
/// </summary>
public class Scene
{
    /// <summary>
    /// FieldKeys and FieldNames run in parallel: key i is what commands call the input field that
    /// NMSMapping holds in field FieldNames[i]. For example, "type a 12" writes into the field set
    /// as ADistText.
    /// </summary>
    private static readonly string[] FieldKeys = { "name", "a", "b", "c", "d", "json" };
    private static readonly string[] FieldNames = { "Name", "ADistText", "BDistText", "CDistText", "DDistText", "JSONExportedSave" };
    /// <summary>
    /// Screen looks these texts up by name, so every name it prints must be listed here or the
    /// lookup throws.
    /// </summary>
    private static readonly string[] TextNames =
    {
        "ADistTextTime", "BDistTextTime", "CDistTextTime", "DDistTextTime", "DistAB", "DistBC", "DistCA",
        "DistA", "DistB", "DistC", "DistD", "m_SelectedName", "m_SelectedNameA", "m_SelectedNameB", "m_SelectedNameC", "m_SelectedNameD",
    };
    /// <summary>
    /// This order is the order in which Screen prints the cursors.
    /// </summary>
    private static readonly string[] CursorNames = { "SelectionCursor", "ACursor", "BCursor", "CCursor", "DCursor" };
    /// <summary>
    /// The only NMSMapping methods that "press" may send. SendMessage quietly does nothing for a
    /// name no behaviour has, so a wrong name is rejected up front instead.
    /// </summary>
    private static readonly string[] Buttons =
    {
        "Add", "Delete", "UpdateSelected", "SetA", "SetB", "SetC", "SetD", "SetSelection", "Save", "Load", "Unload", "SaveToJSON", "LoadFromJSON",
    };

    public readonly NMSMapping Mapping;
    private readonly Camera m_camera;
    private readonly Dropdown m_types;
    private readonly Dropdown m_skyboxes;
    private readonly Dictionary<string, InputField> m_fields = new Dictionary<string, InputField>();
    private readonly Dictionary<string, Text> m_texts = new Dictionary<string, Text>();
    private readonly List<Cursor> m_cursors = new List<Cursor>();
    /// <summary>
    /// HashSet.Add is true only the first time, so each object gets Start once, in the first frame
    /// in which it is active.
    /// </summary>
    private readonly HashSet<GameObject> m_started = new HashSet<GameObject>();
    /// <summary>
    /// The marker index of a click not yet played, or null; Frame consumes it.
    /// </summary>
    private int? m_click;

    /// <summary>
    /// Loads the scene: its objects, their serialized fields, the prefabs, then Awake.
    /// </summary>
    public Scene()
    {
        // sceneObjects is static and shared, so a new Scene starts without the objects of an
        // earlier one.
        GameObject.sceneObjects.Clear();
        m_camera = new GameObject("Main Camera").AddComponent<Camera>();
        // Its Awake, sent at the end of the constructor, makes it EventSystem.current, which Run
        // and Screen need.
        new GameObject("EventSystem").AddComponent<EventSystem>();

        Mapping = new GameObject("NMSMapping").AddComponent<NMSMapping>();
        Serialize(Mapping, "data", new RootData());
        for (int i = 0; i < FieldKeys.Length; i++)
        {
            // The assignment stores the field in m_fields under its command key and also passes it
            // on to NMSMapping's field.
            Serialize(Mapping, FieldNames[i], m_fields[FieldKeys[i]] = new GameObject(FieldNames[i]).AddComponent<InputField>());
        }
        foreach (var name in TextNames)
        {
            Serialize(Mapping, name, m_texts[name] = new GameObject(name).AddComponent<Text>());
        }
        foreach (var name in CursorNames)
        {
            m_cursors.Add(new GameObject(name).AddComponent<Cursor>());
            // Last is the cursor that was just added.
            Serialize(Mapping, name, m_cursors.Last());
        }
        Serialize(Mapping, "cam", m_camera.transform);
        m_types = new GameObject("POIType").AddComponent<Dropdown>();
        // Option i is the i-th name of NMSMapping.POIType; "choose type" looks options up by this
        // text.
        m_types.options = Enum.GetNames<NMSMapping.POIType>().Select(n => new Dropdown.OptionData(n)).ToList();
        Serialize(Mapping, "poiType", m_types);
        // Each texture is named after its Mode, so Screen's cursor image shows which mode's
        // texture NMSMapping last set.
        Serialize(Mapping, "Cursors", Enum.GetNames<NMSMapping.Mode>().Select(n => new Texture2D { name = n }).ToList());
        // One prefab per POIType value, in GetValues order.
        Serialize(Mapping, "POIPrefabs", Enum.GetValues<NMSMapping.POIType>().Select(MakePrefab).ToList());

        m_skyboxes = new GameObject("Skybox").AddComponent<Dropdown>();
        var skyboxes = new[] { "Day", "Dusk", "Night" };
        m_skyboxes.options = skyboxes.Select(n => new Dropdown.OptionData(n)).ToList();
        var changer = m_skyboxes.gameObject.AddComponent<SkyboxChanger>();
        changer.Skyboxes = skyboxes.Select(n => new Material { name = n }).ToArray();
        // The scene starts on the first skybox, Day, until "choose skybox" sends ChangeSkybox.
        RenderSettings.skybox = changer.Skyboxes[0];

        // The snapshot lets Awake create objects without breaking the loop. Prefabs were already
        // taken out of sceneObjects, so they get no Awake.
        foreach (var gameObject in GameObject.sceneObjects.ToList())
        {
            gameObject.SendMessage("Awake");
        }
    }

    private static void Serialize(object target, string field, object value)
    {
        // Private fields are found as well as public ones. If the type lacks the field, GetField
        // returns null and SetValue throws.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }

    /// <summary>
    /// A marker prefab, kept out of the scene: POI and a collider, with a radius, a warning and a label.
    /// </summary>
    private static POI MakePrefab(NMSMapping.POIType type)
    {
        var root = new GameObject(type.ToString());
        var poi = root.AddComponent<POI>();
        poi.type = type;
        // Physics.Raycast tests this sphere, so a click's ray must pass within 20 units of the
        // marker's centre to hit it.
        root.AddComponent<SphereCollider>().radius = 20;
        foreach (var name in new[] { "RadiusGfx", "warning", "label" })
        {
            new GameObject(name).transform.parent = root.transform;
        }
        // Find searches only direct children by name, which is how the three parts were attached
        // above.
        Serialize(poi, "RadiusGfx", root.transform.Find("RadiusGfx").gameObject);
        Serialize(poi, "warning", root.transform.Find("warning").gameObject);
        root.transform.Find("label").gameObject.AddComponent<CameraFacingBillboard>();
        // Removes the root and its direct children, so the prefab gets no frame messages and
        // FindObjectsOfType never finds it; only Instantiate's copies enter the scene.
        GameObject.sceneObjects.RemoveAll(g => g == root || g.transform.parent == root.transform);
        return poi;
    }

    /// <summary>
    /// Runs one typed command: its UI event, then its frames.
    /// </summary>
    public void Run(string line)
    {
        // Splits into at most three parts, so the last part keeps its spaces: "type name Big Hill"
        // gives type, name and "Big Hill".
        var words = line.Split(' ', 3);
        switch (words[0])
        {
            case "type":
                // An unknown key throws KeyNotFoundException, which Program reports. Focus moves
                // to the field before its text changes.
                var field = m_fields[words[1]];
                EventSystem.current.SetSelectedGameObject(field.gameObject);
                // "type a" with no text clears the field.
                field.text = words.Length > 2 ? words[2] : "";
                Frame();
                break;
            case "choose":
                var dropdown = words[1] == "type" ? m_types : words[1] == "skybox" ? m_skyboxes : throw new ArgumentException("no such dropdown");
                // The type is chosen by option text ("choose type X"), the skybox by index
                // ("choose skybox 2"). A missing text gives -1, which the range check below
                // rejects.
                int value = dropdown == m_types ? m_types.options.FindIndex(o => o.text == words[2]) : int.Parse(words[2]);
                if (value < 0 || value >= dropdown.options.Count)
                {
                    throw new ArgumentException("no such option");
                }
                dropdown.value = value;
                if (dropdown == m_skyboxes)
                {
                    // Setting value calls nothing here, so the skybox change is sent explicitly.
                    dropdown.gameObject.SendMessage("ChangeSkybox");
                }
                Frame();
                break;
            case "press":
                if (!Buttons.Contains(words[1]))
                {
                    throw new ArgumentException("no such button");
                }
                // An optional number becomes the single argument, so "press SetSelection 3" calls
                // a one-parameter SetSelection with 3. Without a number, null means no arguments,
                // and SendMessage picks a method by that parameter count.
                Mapping.gameObject.SendMessage(words[1], words.Length > 2 ? int.Parse(words[2]) : null);
                Frame();
                break;
            case "click":
                // A click clears any focus left on an input field by an earlier "type".
                EventSystem.current.SetSelectedGameObject(null);
                // Only the index is kept here; Frame finds the marker's position when it plays the
                // click.
                m_click = int.Parse(words[1]);
                Frame();
                break;
            case "key":
                // Each letter is a key, case ignored. "key wd 30" holds W and D for 30 frames and
                // then releases them. A letter missing from KeyCode throws before any frame runs.
                Input.keysHeld.UnionWith(words[1].Select(k => Enum.Parse<KeyCode>(k.ToString(), true)));
                Frames(int.Parse(words[2]));
                Input.keysHeld.Clear();
                break;
            case "wait":
                // "wait 5" runs five frames with no input.
                Frames(int.Parse(words[1]));
                break;
            default:
                throw new ArgumentException("no such command");
        }
    }

    private void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Frame();
        }
    }

    /// <summary>
    /// One frame: Start where due, FixedUpdate, Update, then destroyed objects go. A click aims at
    /// the marker where it is when Update runs.
    /// </summary>
    private void Frame()
    {
        // With targetFrameRate at its default of -1, a frame lasts 1/60 s; with 30 it lasts 1/30
        // s.
        Time.deltaTime = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60;
        // Live is a snapshot, so objects created during Start get their own Start in the next
        // frame.
        foreach (var gameObject in Live().Where(m_started.Add))
        {
            gameObject.SendMessage("Start");
        }
        // Live is read again for each phase, so objects created or activated earlier in the frame
        // take part.
        foreach (var gameObject in Live())
        {
            gameObject.SendMessage("FixedUpdate");
        }
        if (m_click != null)
        {
            var marker = Marker(m_click.Value);
            var camera = m_camera.transform;
            // Camera.ScreenPointToRay treats the mouse position as a world point, so the ray goes
            // from the camera through the marker's centre. With no such marker, the point lies one
            // unit behind the camera, so the ray points opposite to where the camera faces.
            Input.mousePosition = marker != null ? marker.transform.position : camera.position - camera.rotation * Vector3.forward;
            // The button is down only during this frame's Update; it is reset below, and m_click
            // is cleared so the click plays once.
            Input.leftButtonDown = true;
            m_click = null;
        }
        foreach (var gameObject in Live())
        {
            gameObject.SendMessage("Update");
        }
        Input.leftButtonDown = false;
        // Destroyed objects leave only after Update, so they still receive every message in the
        // frame in which they were destroyed.
        UnityEngine.Object.DestroyPending();
    }

    private static List<GameObject> Live()
    {
        // Objects that are inactive themselves or under an inactive parent get no messages.
        return GameObject.sceneObjects.Where(g => g.activeInHierarchy).ToList();
    }

    public POI Marker(int index)
    {
        // Returns the first active POI with that index, or null; inactive markers are not found.
        return UnityEngine.Object.FindObjectsOfType<POI>().FirstOrDefault(p => p.data.index == index);
    }

    public string Screen()
    {
        var screen = new StringBuilder();
        var focus = EventSystem.current.currentSelectedGameObject;
        var camera = m_camera.transform;
        // Cursor.current stays null until NMSMapping calls SetCursor, and is then shown as
        // "default".
        screen.AppendLine($"mode {Mapping.m_mode}, cursor image {UnityEngine.Cursor.current?.name ?? "default"}, focus {focus?.name ?? "none"}, skybox {RenderSettings.skybox.name}");
        screen.AppendLine($"camera {camera.position} facing {camera.rotation * Vector3.forward}");
        screen.AppendLine($"Name [{m_fields["name"].text}] type {m_types.options[m_types.value].text}");
        foreach (var anchor in "ABCD")
        {
            // Anchor 'A' maps to field key "a" and to the text ADistTextTime.
            screen.AppendLine($"{anchor} [{m_fields[char.ToLower(anchor).ToString()].text}] {m_texts[anchor + "DistTextTime"].text}");
        }
        screen.AppendLine($"JSON [{m_fields["json"].text}]");
        screen.AppendLine($"selected \"{Shown("m_SelectedName")}\" A \"{Shown("m_SelectedNameA")}\" B \"{Shown("m_SelectedNameB")}\" C \"{Shown("m_SelectedNameC")}\" D \"{Shown("m_SelectedNameD")}\"");
        screen.AppendLine($"AB {Shown("DistAB")} BC {Shown("DistBC")} CA {Shown("DistCA")}; to selection A {Shown("DistA")} B {Shown("DistB")} C {Shown("DistC")} D {Shown("DistD")}");
        foreach (var cursor in m_cursors)
        {
            // activeSelf is used, so a cursor shows as hidden only when it was deactivated itself.
            screen.AppendLine($"cursor {cursor.name} {(cursor.gameObject.activeSelf ? cursor.transform.position.ToString() : "hidden")}");
        }
        foreach (var poi in UnityEngine.Object.FindObjectsOfType<POI>())
        {
            // The lookups of RadiusGfx, warning and label rely on the three children that
            // MakePrefab gives each marker.
            screen.AppendLine($"marker #{poi.data.index} {poi.type} \"{poi.data.name}\" {poi.transform.position}"
                + $" radius {OnOff(poi.transform.Find("RadiusGfx"))} warning {OnOff(poi.transform.Find("warning"))}"
                + $" label facing {poi.transform.Find("label").rotation * Vector3.forward}");
        }
        return screen.ToString();
    }

    private string Shown(string name)
    {
        return m_texts[name].text;
    }

    private static string OnOff(Transform part)
    {
        return part.gameObject.activeSelf ? "on" : "off";
    }
}
