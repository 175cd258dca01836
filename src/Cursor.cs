using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Marks the selection or an anchor (A to D); NMSMapping moves it onto the chosen place and hides
/// it when there is none.
/// </summary>
public class Cursor : MonoBehaviour
{

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
