/*
 * Keeps a list of map entries whose positions are worked out from up to four anchor entries (A to
 * D) and distances to them. Cursors mark the selected entry and its anchors, and input fields hold
 * the anchor distances, typed either as plain numbers or as times. Each FixedUpdate moves every
 * non-Origin entry toward the average of the points that lie at the stored distances from its
 * anchors, and marks it settled once those points agree. Update steers an orbit camera with the
 * keyboard and lets a mouse click either select an entry or assign it as an anchor, depending on
 * the current mode. The whole list can be saved to and loaded from PlayerPrefs slots or a JSON
 * text field; loading rebuilds the visuals and drops deleted entries that nothing refers to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class NMSMapping : MonoBehaviour
{
    [SerializeField]
    private InputField Name;
    [SerializeField]
    private List<Texture2D> Cursors = new List<Texture2D>();
    [SerializeField]
    private RootData data;

    [SerializeField]
    private InputField ADistText;
    [SerializeField]
    private Text ADistTextTime;
    [SerializeField]
    private Text RefAText;

    [SerializeField]
    private InputField BDistText;
    [SerializeField]
    private Text BDistTextTime;
    [SerializeField]
    private Text RefBText;

    [SerializeField]
    private InputField CDistText;
    [SerializeField]
    private Text CDistTextTime;
    [SerializeField]
    private Text RefCText;

    [SerializeField]
    private InputField DDistText;
    [SerializeField]
    private Text DDistTextTime;
    [SerializeField]
    private Text RefDText;


    /// <summary>
    /// Anchor and selection fields hold entry indices (POIEntry.index), not positions in
    /// data.entries; -1 means none, and UpdateCursors turns negatives into 0 once the list has
    /// entries.
    /// </summary>
    private int m_indexA = -1;
    private int m_indexB = -1;
    private int m_indexC = -1;
    private int m_indexD = -1;
    private int m_indexCurrent = -1;

    [SerializeField]
    private Cursor SelectionCursor;
    [SerializeField]
    private Cursor ACursor;
    [SerializeField]
    private Cursor BCursor;
    [SerializeField]
    private Cursor CCursor;
    [SerializeField]
    private Cursor DCursor;

    [SerializeField]
    private Text DistAB;
    [SerializeField]
    private Text DistBC;
    [SerializeField]
    private Text DistCA;

    [SerializeField]
    private Text DistA;
    [SerializeField]
    private Text DistB;
    [SerializeField]
    private Text DistC;
    [SerializeField]
    private Text DistD;

    [SerializeField]
    private InputField JSONExportedSave;

    /// <summary>
    /// Set by SetMode; in SetSelection mode a click moves this cursor onto the clicked entry.
    /// </summary>
    private Cursor m_currentCursor;

    /// <summary>
    /// Raised by NotifyPOIEntryChanged with the entry's index and the entry itself.
    /// </summary>
    public delegate void OnUpdatedIndexDelegate(int index, POIEntry data);
    public OnUpdatedIndexDelegate OnUpdatedData;

    /// <summary>
    /// The integer values double as indices into Cursors in SetMode, so the order of that list must
    /// match this enum.
    /// </summary>
    public enum Mode
    {
        SetSelection = 0,
        SetA = 1,
        SetB = 2,
        SetC = 3,
        SetD = 4,
    }

    public enum POIType
    {
        Origin = 0,
        Base = 1,
        Ferrite = 2,
        Copper = 3,
        Silver = 4,
        Gold = 5,
        Sodium = 6,
        Cobalt = 7,
        Indium = 8,
        Cadmium = 9,
        Oxygen = 64,
        Carbon = 65,
    }

    public Mode m_mode;

    private string FileName = "map.json";

    /// <summary>
    /// Yaw and pitch are in degrees and feed UpdateCamera; camDist is how far the camera stays
    /// behind the selection cursor.
    /// </summary>
    [SerializeField]
    private float yaw = 0;
    [SerializeField]
    private float pitch = 0;
    [SerializeField]
    private Transform cam;
    [SerializeField]
    private float camDist = 5000;

    [SerializeField]
    private Dropdown poiType;

    [SerializeField]
    private Text m_SelectedName = null;
    [SerializeField]
    private Text m_SelectedNameA = null;
    [SerializeField]
    private Text m_SelectedNameB = null;
    [SerializeField]
    private Text m_SelectedNameC = null;
    [SerializeField]
    private Text m_SelectedNameD = null;

    [SerializeField]
    private List<POI> POIPrefabs = new List<POI>();
    /// <summary>
    /// A fixed seed of 42 gives the same sequence of random placements and anchor picks on every
    /// run.
    /// </summary>
    private System.Random m_rand = new System.Random(42);

    /// <summary>
    /// Expects at least three elements; the stored entry arrays use the x, y, z order that ToArray
    /// produces.
    /// </summary>
    public Vector3 ToVector(float[] array)
    {
        return new Vector3(array[0], array[1], array[2]);
    }

    public float[] ToArray(Vector3 vec)
    {
        return new float[] { vec.x, vec.y, vec.z };
    }

    private string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }

    /// <summary>
    /// Writes the whole current list into the text field; LoadFromJSON reads the same field back.
    /// </summary>
    public void SaveToJSON()
    {
        JSONExportedSave.text = JsonUtility.ToJson(data);
    }

    /// <summary>
    /// An empty field does nothing; if parsing throws, the catch leaves the current data in place,
    /// because Unload has not run yet.
    /// </summary>
    public void LoadFromJSON()
    {
        if (!String.IsNullOrEmpty(this.JSONExportedSave.text))
        {
            try
            {
                var root = JsonUtility.FromJson<RootData>(this.JSONExportedSave.text);
                this.Unload();
                this.LoadFromData(root);
            }
            catch
            {

            }
        }
    }

    void Start()
    {
    }

    /// <summary>
    /// Looks at the anchor indices of every entry, the entry itself included, so an entry that
    /// lists its own index as an anchor always counts as referenced.
    /// </summary>
    private bool HasReferences(POIEntry entry)
    {
        foreach (var e in this.data.entries)
        {
            if (e.indexA == entry.index || e.indexB == entry.index || e.indexC == entry.index || e.indexD == entry.index)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each slot is stored under its own PlayerPrefs key, e.g. slot 2 uses "Data2"; Load reads the
    /// same key.
    /// </summary>
    public void Save(int slot)
    {
        var t = JsonUtility.ToJson(data);
        PlayerPrefs.SetString($"Data{slot}", t);
    }

    /// <summary>
    /// Entries are flagged deleted and announced while they are still in this.data, because
    /// NotifyPOIEntryChanged only fires for entries it can still find there.
    /// </summary>
    public void Unload()
    {
        if (this.data != null)
        {
            foreach (var v in this.data.entries)
            {
                v.deleted = true;
                NotifyPOIEntryChanged(v);
            }
        }
        // Resets every cursor index so none points into the discarded list.
        this.data = new RootData();
        m_indexA = -1;
        m_indexB = -1;
        m_indexC = -1;
        m_indexD = -1;
        m_indexCurrent = -1;
    }

    void LoadFromData(RootData newData)
    {
        // Assigned before the cleanup because HasReferences searches this.data, which must already
        // be the new list.
        this.data = newData;
        {
            bool repeat = true;
            // Repeats until a pass removes nothing, since dropping one deleted entry can leave
            // another deleted entry with no references.
            while (repeat)
            {
                var toRemove = new List<POIEntry>();
                foreach (var v in newData.entries)
                {
                    if (v.deleted && !HasReferences(v))
                    {
                        toRemove.Add(v);
                    }
                }
                repeat = toRemove.Count > 0;

                foreach (var v in toRemove)
                {
                    newData.entries.Remove(v);
                    Debug.Log($"Removed index {v.index} because it was undereferenced");
                }
            }

            // Only entries not flagged deleted get a prefab; deleted ones that are still
            // referenced stay in the list with no visual.
            foreach (var v in newData.entries.Where(e => !e.deleted))
            {
                AddVisuals(v);
            }
        }

        // With more than one entry, index 1 is selected; indices come from ++lastIndex starting
        // at -1, so that is the second entry created.
        if (newData.entries.Count > 1)
        {
            SetSelectedIndex(1);
        }
        SetSelection();
    }

    /// <summary>
    /// A missing key or a parse failure leaves an empty RootData, so LoadFromData always receives a
    /// list to work with.
    /// </summary>
    public void Load(int slot)
    {
        Unload();
        SetSelection();

        try
        {
            string t = null;
            if (PlayerPrefs.HasKey($"Data{slot}"))
            {
                t = PlayerPrefs.GetString($"Data{slot}");
                data = JsonUtility.FromJson<RootData>(t);
            }
            else
            {
                // Sends the missing-key case to the same fallback as a parse failure.
                throw new Exception();
            }
        }
        catch
        {
            data = new RootData();
        }

        LoadFromData(data);
    }

    /// <summary>
    /// Distance between the stored positions of two entries, or NaN when either index is not in the
    /// list.
    /// </summary>
    float GetDistance(int indexStart, int indexEnd)
    {
        POIEntry poiStart = null;
        int posStart = -1;
        if (TryFindEntry(indexStart, out poiStart, out posStart))
        {
            POIEntry poiEnd = null;
            int posEnd = -1;
            if (TryFindEntry(indexEnd, out poiEnd, out posEnd))
            {
                return (GetPos(poiStart, Vector3.zero) - GetPos(poiEnd, Vector3.zero)).magnitude;
            }
        }
        return float.NaN;
    }

    /// <summary>
    /// Time input is turned into distance at 4.16666651 units per second: "1:30" matches m\:ss,
    /// giving 90 s and about 375 units. "120" fits no time format, so it is read as the number 120.
    /// Empty or unparseable text gives NaN, which later marks the distance as missing.
    /// </summary>
    float GetFloatDist(string distStr)
    {
        if (String.IsNullOrEmpty(distStr))
        {
            return float.NaN;
        }

        TimeSpan ts;
        if (TimeSpan.TryParseExact(distStr, new[] { @"mm\:ss", @"m\:ss", @"mm\:s", @"m\:s", @"h\:mm\:ss", @"h\:m\:ss", @"h\:mm\:s", @"h\:m\:s", @"hh\:mm\:ss", @"hh\:m\:ss", @"hh\:mm\:s", @"hh\:m\:s" }, CultureInfo.InvariantCulture, out ts))
        {
            return (float)ts.TotalSeconds * 4.16666651f;
        }
        else if (!float.TryParse(distStr, out var val))
        {
            return float.NaN;
        }
        else
        {
            return val;
        }
    }

    void SetRef(Text text)
    {

    }

    /// <summary>
    /// The cursor texture is taken from Cursors by the mode's integer value, with its hotspot at
    /// (16,16).
    /// </summary>
    void SetMode(Mode m, Cursor cursor)
    {
        this.m_mode = m;
        this.m_currentCursor = cursor;
        UnityEngine.Cursor.SetCursor(Cursors[(int)this.m_mode], new Vector2(16, 16), CursorMode.Auto);
    }

    public void SetA()
    {
        this.SetMode(Mode.SetA, ACursor);
    }

    public void SetB()
    {
        this.SetMode(Mode.SetB, BCursor);
    }

    public void SetC()
    {
        this.SetMode(Mode.SetC, CCursor);
    }

    public void SetD()
    {
        this.SetMode(Mode.SetD, DCursor);
    }

    public void SetSelection()
    {
        this.SetMode(Mode.SetSelection, SelectionCursor);
    }

    /// <summary>
    /// Linear search on entry.index; pos is the list position, which differs from the index once
    /// entries have been removed. On a miss it returns false, sets pos to -1 and sets the entry to
    /// null.
    /// </summary>
    bool TryFindEntry(int index, out POIEntry entryToFind, out int pos)
    {
        pos = data.entries.FindIndex(0, data.entries.Count, entry =>
        {
            return entry.index == index;
        });
        if (pos >= 0)
        {
            entryToFind = data.entries[pos];
            return true;
        }
        entryToFind = null;
        return false;
    }

    /// <summary>
    /// Fires only when there is a subscriber, the index is not negative and an entry with that
    /// index is still in data.entries.
    /// </summary>
    void NotifyPOIEntryChanged(POIEntry oldEntry)
    {
        if (OnUpdatedData != null)
        {
            // Only notify those that really exist, no new index etc.
            if (oldEntry.index >= 0)
            {
                POIEntry newEntry = null;
                int pos = -1;
                if (TryFindEntry(oldEntry.index, out newEntry, out pos))
                {
                    OnUpdatedData(oldEntry.index, oldEntry);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when there is no selection or when all four distance fields are empty.
    /// Otherwise it overwrites the selected entry's anchors with the current cursor indices and
    /// reparses the distances.
    /// </summary>
    public void UpdateSelected()
    {
        POIEntry entry = null;
        int pos = -1;
        if (TryFindEntry(m_indexCurrent, out entry, out pos))
        {
            if (String.IsNullOrEmpty(ADistText.text)
                && String.IsNullOrEmpty(BDistText.text)
                && String.IsNullOrEmpty(CDistText.text)
                && String.IsNullOrEmpty(DDistText.text))
            {
                return;
            }

            entry.indexA = m_indexA;
            entry.indexB = m_indexB;
            entry.indexC = m_indexC;
            entry.indexD = m_indexD;

            entry.distA = GetFloatDist(ADistText.text);
            entry.distB = GetFloatDist(BDistText.text);
            entry.distC = GetFloatDist(CDistText.text);
            entry.distD = GetFloatDist(DDistText.text);
            // Anchors still lacking an index or distance get a fresh random fake anchor and a
            // random distance.
            EnsurePlaceholders(ref entry, true);
            entry.name = Name.text;
            // The entry is moved to a new random start near the anchor cursors, so FixedUpdate
            // relaxes it again from there.
            var newPos = GetRandomPositionAroundCursors();
            entry.x = newPos.x;
            entry.y = newPos.y;
            entry.z = newPos.z;
            NotifyPOIEntryChanged(entry);
        }
    }

    /// <summary>
    /// Orbits the camera around the selection cursor: a direction is built from yaw about the world
    /// up axis and pitch about the right axis. The camera sits camDist back along that direction
    /// and looks along it.
    /// </summary>
    void UpdateCamera()
    {
        if (SelectionCursor != null)
        {
            var forward = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, Vector3.right) * Vector3.forward;
            var pivotPos = forward * camDist;
            Quaternion targetRot = Quaternion.LookRotation(forward, Vector3.up);

            // Easing by 0.1 for rotation and 0.2 for position each frame makes the camera glide
            // toward the target instead of jumping.
            cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, targetRot, 0.1f);

            var target = SelectionCursor.transform.position - pivotPos;
            cam.transform.position = Vector3.Slerp(cam.transform.position, target, 0.2f);
        }
    }

    /// <summary>
    /// Tests whether the three points are collinear; Unity's Vector3 equality tolerates very small
    /// differences, so nearly zero cross products count as zero.
    /// </summary>
    public static bool OnLine(Vector3 start, Vector3 end, Vector3 inBetween)
    {
        return Vector3.Cross(end - start, inBetween - start) == Vector3.zero;
    }

    /// <summary>
    /// Enum.Parse needs the option text to match a POIType name exactly, letter case included, or
    /// it throws.
    /// </summary>
    POIType GetSelectedPOIType()
    {
        return (POIType)Enum.Parse(typeof(POIType), poiType.options[poiType.value].text);
    }

    /// <summary>
    /// Matches ignoring letter case; when no option matches, the dropdown keeps its current value.
    /// </summary>
    void SetPOITypeDropdown(POIType type)
    {
        var options = poiType.options;

        var name = type.ToString().ToLower();
        int pos = options.FindIndex((data) => data.text.ToLower() == name);
        if (pos >= 0)
        {
            poiType.value = pos;
        }
    }

    /// <summary>
    /// A negative index is replaced by the index of a random entry. With an empty list it stays -1.
    /// </summary>
    int TryEnsureValidIndex(int index)
    {
        if (index < 0)
        {
            if (data.entries.Count > 0)
            {
                return data.entries[m_rand.Next(0, data.entries.Count)].index;
            }
            return -1;
        }
        return index;
    }

    /// <summary>
    /// The centre is the average of all four anchor cursors, hidden ones included. Each axis then
    /// gets an integer offset from -500 to 499, since Random.Next excludes its upper bound.
    /// </summary>
    Vector3 GetRandomPositionAroundCursors()
    {
        var original = (ACursor.transform.position + BCursor.transform.position + CCursor.transform.position + DCursor.transform.position) / 4;
        return new Vector3(original.x + m_rand.Next(-500, 500), original.y + m_rand.Next(-500, 500), original.z + m_rand.Next(-500, 500));
    }

    /// <summary>
    /// No entry is created when no prefab exists for the selected type; the mode returns to
    /// selection either way.
    /// </summary>
    public void Add()
    {
        POIType type = GetSelectedPOIType();

        var prefab = POIPrefabs.Find((poi) => poi.type == type);
        if (prefab != null)
        {
            var pos = GetRandomPositionAroundCursors();
            POIEntry newEntry = CreatePOI(type, pos);
            Instantiate(prefab, pos, Quaternion.identity).Initialize(this, newEntry);
            NotifyPOIEntryChanged(newEntry);
        }
        SetSelection();
    }

    /// <summary>
    /// An anchor counts as invalid when it has a negative index or a NaN distance. Each call then
    /// stores a new random fake position, which FixedUpdate uses in its place. If the flag is set,
    /// a NaN distance becomes a random integer from 50 to 499.
    /// </summary>
    void FixAnchor(ref int anchorIndex, ref float anchorDist, ref float[] fakeAnchor, bool randomizeDistIfNaN)
    {
        if (!IsValidAnchor(anchorIndex, anchorDist))
        {
            fakeAnchor = ToArray(GetRandomPositionAroundCursors());
            if (randomizeDistIfNaN && float.IsNaN(anchorDist))
            {
                anchorDist = m_rand.Next(50, 500);
            }
        }
    }

    bool IsValidAnchor(int anchorIndex, float distance)
    {
        return anchorIndex >= 0 && !float.IsNaN(distance);
    }

    /// <summary>
    /// Entries are passed by ref so the anchor fields themselves can be passed on by ref to
    /// FixAnchor.
    /// </summary>
    void EnsurePlaceholders(ref POIEntry entry, bool randomizeDist)
    {
        FixAnchor(ref entry.indexA, ref entry.distA, ref entry.fakeAnchorA, randomizeDist);
        FixAnchor(ref entry.indexB, ref entry.distB, ref entry.fakeAnchorB, randomizeDist);
        FixAnchor(ref entry.indexC, ref entry.distC, ref entry.fakeAnchorC, randomizeDist);
        FixAnchor(ref entry.indexD, ref entry.distD, ref entry.fakeAnchorD, randomizeDist);
    }

    /// <summary>
    /// Picks anchors from the cursor indices, filling negatives with a random existing entry, and
    /// reads distances from the four fields. It also adds the entry and selects it.
    /// </summary>
    POIEntry CreatePOI(POIType type, Vector3 initialPos)
    {
        var newEntry = new POIEntry()
        {
            index = ++data.lastIndex,
            indexA = TryEnsureValidIndex(m_indexA),
            distA = GetFloatDist(ADistText.text),
            indexB = TryEnsureValidIndex(m_indexB),
            distB = GetFloatDist(BDistText.text),
            indexC = TryEnsureValidIndex(m_indexC),
            distC = GetFloatDist(CDistText.text),
            indexD = TryEnsureValidIndex(m_indexD),
            distD = GetFloatDist(DDistText.text),
            type = type,
            name = String.IsNullOrEmpty(Name.text) ? "Unnamed" : Name.text,
            x = initialPos.x,
            y = initialPos.y,
            z = initialPos.z,
        };

        // If the list is still empty, a non-Origin entry anchors to itself with distance 0.
        // FixedUpdate then keeps it in place: the anchor equals the centre, so the candidate is
        // the centre itself.
        if (newEntry.type != POIType.Origin)
        {
            if (newEntry.indexA == -1)
            {
                newEntry.indexA = newEntry.index;
                newEntry.distA = 0;
            }
            if (newEntry.indexB == -1)
            {
                newEntry.indexB = newEntry.index;
                newEntry.distB = 0;
            }
            if (newEntry.indexC == -1)
            {
                newEntry.indexC = newEntry.index;
                newEntry.distC = 0;
            }
            if (newEntry.indexD == -1)
            {
                newEntry.indexD = newEntry.index;
                newEntry.distD = 0;
            }
        }
        // Anchors whose distance field was empty (NaN) get a fake anchor and a random distance
        // here; self-anchors with distance 0 are already valid.
        EnsurePlaceholders(ref newEntry, true);

        data.entries.Add(newEntry);
        // Selecting the new entry also loads its anchors into the cursor indices and refreshes the
        // info panel.
        SetSelectedIndex(data.lastIndex);
        return newEntry;
    }

    /// <summary>
    /// Removes the entry whose index matches the current selection, raising the notification from
    /// inside the RemoveAll predicate; the selection index is not cleared.
    /// </summary>
    public void Delete()
    {
        data.entries.RemoveAll((entry) =>
        {
            if (entry.index == m_indexCurrent)
            {
                entry.deleted = true;
                NotifyPOIEntryChanged(entry);
                return true;
            }
            return false;
        });
    }

    /// <summary>
    /// Places the type's prefab at the entry's stored position; entries whose type has no prefab
    /// get no visual.
    /// </summary>
    public void AddVisuals(POIEntry existingEntry)
    {
        POIType type = existingEntry.type;
        var prefab = POIPrefabs.Find((poi) => poi.type == type);
        if (prefab != null)
        {
            Instantiate(prefab, GetPos(existingEntry, Vector3.zero), Quaternion.identity).Initialize(this, existingEntry);
        }
    }
    /// <summary>
    /// Per-anchor choice for UpdateInfoPanel: Sample measures the live distance to the anchor
    /// entry, Persistent shows the stored distance and NoUpdate leaves the field alone.
    /// </summary>
    private enum UpdateMode
    {
        Sample,
        Persistent,
        NoUpdate,
    }

    /// <summary>
    /// A null entry yields fallbackPos, which FixedUpdate uses so that a missing anchor entry sits
    /// on the centre itself.
    /// </summary>
    public static Vector3 GetPos(in POIEntry entry, Vector3 fallbackPos)
    {
        if (entry == null)
        {
            return fallbackPos;
        }
        return new Vector3(entry.x, entry.y, entry.z);
    }

    /// <summary>
    /// One relaxation step per physics tick. For each anchor, a candidate point is placed at the
    /// stored distance from the anchor, on the side facing the entry. For example, anchor (0,0,0),
    /// entry (100,0,0) and distance 50 give (50,0,0). The entry moves 60% of the way toward the
    /// average of the four candidates. Entries are updated in list order, so later ones already see
    /// earlier ones moved.
    /// </summary>
    void FixedUpdate()
    {
        foreach (var entry in data.entries)
        {
            // Origin entries are never moved; they are the fixed points that others measure from.
            if (entry.type == POIType.Origin)
            {
                continue;
            }

            POIEntry poiA = null;
            POIEntry poiB = null;
            POIEntry poiC = null;
            POIEntry poiD = null;
            int posA = -1;
            int posB = -1;
            int posC = -1;
            int posD = -1;
            // Failed lookups leave the POI null, which GetPos then turns into the entry's own
            // centre.
            TryFindEntry(entry.indexA, out poiA, out posA);
            TryFindEntry(entry.indexB, out poiB, out posB);
            TryFindEntry(entry.indexC, out poiC, out posC);
            TryFindEntry(entry.indexD, out poiD, out posD);

            {
                Vector3 center = GetPos(entry, Vector3.zero);

                Vector3 averageTarget = Vector3.zero;
                int candidateCount = 0;

                Vector3 aResult = Vector3.zero;
                {
                    Vector3 aTarget;
                    {
                        candidateCount++;
                        // Valid anchors use the anchor entry's position; invalid ones use the
                        // stored fake anchor.
                        var anchor = IsValidAnchor(entry.indexA, entry.distA) ? GetPos(poiA, center) : ToVector(entry.fakeAnchorA);
                        aTarget = anchor - center;
                        // When the anchor coincides with the centre, a fixed direction is used so
                        // normalizing does not yield zero. The candidate then lies dist along +x
                        // from the anchor.
                        if (aTarget.magnitude == 0)
                        {
                            aTarget = Vector3.left;
                        }
                        // Distances to other entries are raised to at least 50 and written back; a
                        // self-anchor keeps its distance, e.g. 0.
                        if (entry.index != entry.indexA)
                        {
                            entry.distA = Mathf.Clamp(entry.distA, 50f, Single.MaxValue);
                        }
                        aResult = anchor + (-aTarget).normalized * entry.distA;
                        averageTarget += aResult;
                    }
                }

                Vector3 bResult = Vector3.zero;
                {
                    Vector3 bTarget;
                    {
                        candidateCount++;
                        var anchor = IsValidAnchor(entry.indexB, entry.distB) ? GetPos(poiB, center) : ToVector(entry.fakeAnchorB);
                        bTarget = anchor - center;
                        if (bTarget.magnitude == 0)
                        {
                            bTarget = Vector3.left;
                        }
                        if (entry.index != entry.indexB)
                        {
                            entry.distB = Mathf.Clamp(entry.distB, 50f, Single.MaxValue);
                        }
                        bResult = anchor + (-bTarget).normalized * entry.distB;
                        averageTarget += bResult;
                    }

                }

                Vector3 cResult = Vector3.zero;
                {
                    Vector3 cTarget;
                    {
                        candidateCount++;
                        var anchor = IsValidAnchor(entry.indexC, entry.distC) ? GetPos(poiC, center) : ToVector(entry.fakeAnchorC);
                        cTarget = anchor - center;
                        if (cTarget.magnitude == 0)
                        {
                            cTarget = Vector3.left;
                        }
                        if (entry.index != entry.indexC)
                        {
                            entry.distC = Mathf.Clamp(entry.distC, 50f, Single.MaxValue);
                        }
                        cResult = anchor + (-cTarget).normalized * entry.distC;
                        averageTarget += cResult;
                    }

                }

                Vector3 dResult = Vector3.zero;
                {
                    Vector3 dTarget;
                    {
                        candidateCount++;
                        var anchor = IsValidAnchor(entry.indexD, entry.distD) ? GetPos(poiD, center) : ToVector(entry.fakeAnchorD);
                        dTarget = anchor - center;
                        if (dTarget.magnitude == 0)
                        {
                            dTarget = Vector3.left;
                        }
                        if (entry.index != entry.indexD)
                        {
                            entry.distD = Mathf.Clamp(entry.distD, 50f, Single.MaxValue);
                        }
                        dResult = anchor + (-dTarget).normalized * entry.distD;
                        averageTarget += dResult;
                    }
                }

                // candidateCount always reaches 4 by this point, so this padding loop does not run.
                for (int i = candidateCount; i < 4; i++)
                {
                    averageTarget += GetRandomPositionAroundCursors();
                }

                // Divides by 4 to average the four candidates.
                averageTarget /= 4;

                float rate = 0.6f;
                // A rate of 0.6 moves the entry most of the way without jumping straight onto the
                // average, which softens oscillation when the anchor distances conflict.
                center = Vector3.Lerp(center, averageTarget, rate);
                entry.x = center.x;
                entry.y = center.y;
                entry.z = center.z;

                var closeEnoughDist = 0.5f;
                // Settled only when all four candidates lie within 0.5 units of their average,
                // i.e. the anchor distances agree.
                entry.settled = (averageTarget - aResult).magnitude < closeEnoughDist
                    && (averageTarget - bResult).magnitude < closeEnoughDist
                    && (averageTarget - cResult).magnitude < closeEnoughDist
                    && (averageTarget - dResult).magnitude < closeEnoughDist;

                NotifyPOIEntryChanged(entry);
            }
        }
    }

    /// <summary>
    /// Shows the cursor on the entry with that index, or hides it when no such entry exists.
    /// </summary>
    void UpdateCursor(int index, Cursor c)
    {
        POIEntry entry = null;
        int pos = -1;
        if (TryFindEntry(index, out entry, out pos))
        {
            c.gameObject.SetActive(true);
            c.transform.position = GetPos(entry, Vector3.zero);
        }
        else
        {
            c.gameObject.SetActive(false);
        }
    }

    void UpdateCursors()
    {
        // Negative indices become entry index 0, not list position 0; if no entry has index 0,
        // those cursors are hidden.
        if (data.entries.Count > 0)
        {
            if (m_indexCurrent < 0)
            {
                m_indexCurrent = 0;
            }
            if (m_indexA < 0)
            {
                m_indexA = 0;
            }
            if (m_indexB < 0)
            {
                m_indexB = 0;
            }
            if (m_indexC < 0)
            {
                m_indexC = 0;
            }
            if (m_indexD < 0)
            {
                m_indexD = 0;
            }
        }

        UpdateCursor(m_indexCurrent, SelectionCursor);
        UpdateCursor(m_indexA, ACursor);
        UpdateCursor(m_indexB, BCursor);
        UpdateCursor(m_indexC, CCursor);
        UpdateCursor(m_indexD, DCursor);
    }

    /// <summary>
    /// Distances are measured between cursor transforms, hidden cursors included, and shown with
    /// two decimals.
    /// </summary>
    void UpdateMeasurements()
    {
        DistAB.text = ((ACursor.transform.position - BCursor.transform.position).magnitude).ToString("F2");
        DistBC.text = ((BCursor.transform.position - CCursor.transform.position).magnitude).ToString("F2");
        DistCA.text = ((CCursor.transform.position - ACursor.transform.position).magnitude).ToString("F2");

        DistA.text = ((ACursor.transform.position - SelectionCursor.transform.position).magnitude).ToString("F2");
        DistB.text = ((BCursor.transform.position - SelectionCursor.transform.position).magnitude).ToString("F2");
        DistC.text = ((CCursor.transform.position - SelectionCursor.transform.position).magnitude).ToString("F2");
        DistD.text = ((DCursor.transform.position - SelectionCursor.transform.position).magnitude).ToString("F2");
    }

    void UpdateSelectedInfo()
    {
        UpdateName(m_indexCurrent, m_SelectedName);
        UpdateName(m_indexA, m_SelectedNameA);
        UpdateName(m_indexB, m_SelectedNameB);
        UpdateName(m_indexC, m_SelectedNameC);
        UpdateName(m_indexD, m_SelectedNameD);
    }

    /// <summary>
    /// When the index is not found, the label keeps whatever it showed before.
    /// </summary>
    void UpdateName(int index, Text text)
    {
        POIEntry entry = null;
        int pos = -1;
        if (TryFindEntry(index, out entry, out pos))
        {
            text.text = string.IsNullOrEmpty(entry.name) ? "<Unnamed>" : entry.name;
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Cursors are placed before the measurements read their positions.
        UpdateCamera();
        UpdateCursors();
        UpdateMeasurements();
        UpdateSelectedInfo();

        // Keyboard and click input are ignored while a UI element has focus, so typing in the
        // input fields does not move the camera.
        if (EventSystem.current.currentSelectedGameObject == null)
        {
            // A lowers yaw and D raises it, each at 60 degrees per second.
            if (Input.GetKey(KeyCode.A))
            {
                yaw += -60f * Time.deltaTime;
            }

            if (Input.GetKey(KeyCode.D))
            {
                yaw -= -60f * Time.deltaTime;
            }

            // W lowers pitch and S raises it, each at 40 degrees per second.
            if (Input.GetKey(KeyCode.W))
            {
                pitch -= 40f * Time.deltaTime;
            }

            if (Input.GetKey(KeyCode.S))
            {
                pitch += 40f * Time.deltaTime;
            }

            // E and Q scale the distance by 1.2 on every frame the key is held: E moves the camera
            // closer, Q farther away.
            if (Input.GetKey(KeyCode.E))
            {
                camDist /= 1.2f;
            }

            if (Input.GetKey(KeyCode.Q))
            {
                camDist *= 1.2f;
            }

            if (Input.GetMouseButtonDown(0))
            {
                // Only hits up to 100000 units whose own GameObject has a POI component count.
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 100000f))
                {
                    var targetPoi = hit.transform.gameObject.GetComponent<POI>();
                    if (targetPoi != null)
                    {
                        switch (m_mode)
                        {
                            // Selecting refreshes all four distance fields from the stored values
                            // of the clicked entry.
                            case Mode.SetSelection:
                                m_currentCursor.transform.position = targetPoi.transform.position;
                                SetSelectedIndex(targetPoi.data.index);
                                UpdateInfoPanel(UpdateMode.Persistent, UpdateMode.Persistent, UpdateMode.Persistent, UpdateMode.Persistent);
                                break;

                            // Anchor modes only change the cursor index and sample the live
                            // distance into that anchor's field; the entry itself changes only
                            // when UpdateSelected runs.
                            case Mode.SetA:
                                ACursor.transform.position = targetPoi.transform.position;
                                m_indexA = targetPoi.data.index;
                                UpdateInfoPanel(UpdateMode.Sample, UpdateMode.NoUpdate, UpdateMode.NoUpdate, UpdateMode.NoUpdate);
                                break;

                            case Mode.SetB:
                                BCursor.transform.position = targetPoi.transform.position;
                                m_indexB = targetPoi.data.index;
                                UpdateInfoPanel(UpdateMode.NoUpdate, UpdateMode.Sample, UpdateMode.NoUpdate, UpdateMode.NoUpdate);
                                break;

                            case Mode.SetC:
                                CCursor.transform.position = targetPoi.transform.position;
                                m_indexC = targetPoi.data.index;
                                UpdateInfoPanel(UpdateMode.NoUpdate, UpdateMode.NoUpdate, UpdateMode.Sample, UpdateMode.NoUpdate);
                                break;

                            case Mode.SetD:
                                DCursor.transform.position = targetPoi.transform.position;
                                m_indexD = targetPoi.data.index;
                                UpdateInfoPanel(UpdateMode.NoUpdate, UpdateMode.NoUpdate, UpdateMode.NoUpdate, UpdateMode.Sample);
                                break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// When the index is not found, the anchor indices, name and dropdown keep their old values,
    /// but m_indexCurrent still changes.
    /// </summary>
    void SetSelectedIndex(int index)
    {
        m_indexCurrent = index;

        POIEntry entry = null;
        int pos = -1;
        if (TryFindEntry(m_indexCurrent, out entry, out pos))
        {
            m_indexA = entry.indexA;
            m_indexB = entry.indexB;
            m_indexC = entry.indexC;
            m_indexD = entry.indexD;

            Name.text = entry.name;
            SetPOITypeDropdown(entry.type);
        }

        UpdateInfoPanel(UpdateMode.Persistent, UpdateMode.Persistent, UpdateMode.Persistent, UpdateMode.Persistent);
    }

    /// <summary>
    /// The time label shows distance divided by 4.16666651 units per second; 250 shows 0:1:0.
    /// A NaN distance (no distance) leaves the label empty.
    /// </summary>
    void SetDistText(InputField i, Text t, float val)
    {
        // The input field gets the raw number, so a later UpdateSelected reparses it through
        // GetFloatDist.
        i.text = val.ToString();
        if (float.IsNaN(val))
        {
            t.text = "";
            return;
        }
        // Minutes and seconds are not zero-padded: 307 seconds shows as 0:5:7.
        var ts = TimeSpan.FromSeconds((val / 4.16666651f));
        t.text = $"Distance in time: {ts.Hours}:{ts.Minutes}:{ts.Seconds}";
    }

    /// <summary>
    /// Needs a selected entry that exists; otherwise nothing changes.
    /// </summary>
    void UpdateInfoPanel(UpdateMode sampleA, UpdateMode sampleB, UpdateMode sampleC, UpdateMode sampleD)
    {
        POIEntry entry = null;
        int selectedPos = -1;
        if (TryFindEntry(m_indexCurrent, out entry, out selectedPos))
        {
            Name.text = entry.name;

            Vector3 main = GetPos(entry, Vector3.zero);

            POIEntry otherEntry = null;
            int otherPos = -1;

            // Sample values from original points
            {
                // In Sample mode, when the anchor entry is missing, the field is left unchanged
                // rather than cleared.
                if (sampleA == UpdateMode.Sample)
                {
                    if (TryFindEntry(m_indexA, out otherEntry, out otherPos))
                    {
                        var sample = GetPos(otherEntry, Vector3.zero);
                        SetDistText(ADistText, ADistTextTime, (sample - main).magnitude);
                    }
                }
                else if (sampleA == UpdateMode.Persistent)
                {
                    SetDistText(ADistText, ADistTextTime, entry.distA);
                }
            }
            {
                if (sampleB == UpdateMode.Sample)
                {
                    if (TryFindEntry(m_indexB, out otherEntry, out otherPos))
                    {
                        var sample = GetPos(otherEntry, Vector3.zero);
                        SetDistText(BDistText, BDistTextTime, (sample - main).magnitude);
                    }
                }
                else if (sampleB == UpdateMode.Persistent)
                {
                    SetDistText(BDistText, BDistTextTime, entry.distB);
                }
            }

            {
                if (sampleC == UpdateMode.Sample)
                {
                    if (TryFindEntry(m_indexC, out otherEntry, out otherPos))
                    {
                        var sample = GetPos(otherEntry, Vector3.zero);
                        SetDistText(CDistText, CDistTextTime, (sample - main).magnitude);
                    }
                }
                else if (sampleC == UpdateMode.Persistent)
                {
                    SetDistText(CDistText, CDistTextTime, entry.distC);
                }
            }

            {
                if (sampleD == UpdateMode.Sample)
                {
                    if (TryFindEntry(m_indexD, out otherEntry, out otherPos))
                    {
                        var sample = GetPos(otherEntry, Vector3.zero);
                        SetDistText(DDistText, DDistTextTime, (sample - main).magnitude);
                    }
                }
                else if (sampleD == UpdateMode.Persistent)
                {
                    SetDistText(DDistText, DDistTextTime, entry.distD);
                }
            }
        }
    }
}
