/*
 * Each frame turns this object to match the main camera's rotation, so it faces the screen.
 */
using UnityEngine;

public class CameraFacingBillboard : MonoBehaviour
{
    private Camera m_Camera;
    void Start()
    {
        m_Camera = Camera.main;
    }

    void Update()
    {
        // Aims along the camera's forward direction rather than at the camera, keeping every
        // billboard parallel to the view plane.
        transform.LookAt(
            transform.position + m_Camera.transform.rotation * Vector3.forward,
           m_Camera.transform.rotation * Vector3.up
        );
    }
}
