using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class RootData
{
    public List<POIEntry> entries = new List<POIEntry>();
    /// <summary>
    /// Stays -1 until an entry has been recorded.
    /// </summary>
    public int lastIndex = -1;
}

[System.Serializable]
public class POIEntry
{
    public int index;
    /// <summary>
    /// The value -1 marks an anchor slot with no entry assigned.
    /// </summary>
    public int indexA = -1;
    public int indexB = -1;
    public int indexC = -1;
    public int indexD = -1;
    public string name;
    public float distA;
    public float distB;
    public float distC;
    public float distD;
    /// <summary>
    /// Saved as the enum's number, so POIType's values must not change.
    /// </summary>
    public NMSMapping.POIType type;
    public float x;
    public float y;
    public float z;
    public bool settled;
    /// <summary>
    /// Set on an entry being deleted so its marker removes itself; a load drops deleted entries
    /// that no anchor names.
    /// </summary>
    public bool deleted;

    public float[] fakeAnchorA;
    public float[] fakeAnchorB;
    public float[] fakeAnchorC;
    public float[] fakeAnchorD;
}
