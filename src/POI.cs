/*
 * Shows one map marker for a data entry: Initialize subscribes to the app's OnUpdatedData event
 * and applies the entry at once, then each update for the same index repositions it, shows the
 * radius only for bases and the warning while unsettled, and a deleted entry destroys it.
 */
using UnityEngine;

public class POI : MonoBehaviour
{
    [SerializeField] private GameObject RadiusGfx;
    
    [SerializeField] public NMSMapping.POIType type;
    
    [System.NonSerialized]
    public POIEntry data;

    [SerializeField] private GameObject warning;

    private NMSMapping m_app;
    
    private bool IsBase;
    
    void Start()
    {
        Application.targetFrameRate = 24;
    }

    public void Initialize(NMSMapping app, POIEntry data)
    {
        this.data = data;
        m_app = app;
        app.OnUpdatedData += OnUpdatedData;
        OnUpdatedData(data.index, data);
    }

    private void OnDestroy()
    {
        m_app.OnUpdatedData -= OnUpdatedData;
    }

    private void OnUpdatedData(int index, POIEntry data)
    {
        // All markers share the app's event, so entries for other indexes are skipped.
        if (data.index != this.data.index) return;
        if (data.deleted)
        {
            Destroy(gameObject);
            return;
        }
        
        this.data = data;

        IsBase = data.type == NMSMapping.POIType.Base;

        transform.position = NMSMapping.GetPos(data, Vector3.zero);
        RadiusGfx.SetActive(IsBase);
        warning.SetActive(!data.settled);

    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
