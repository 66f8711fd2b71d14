/*
 * Each physics step turns the object a tiny angle about its local z axis.
 */
using UnityEngine;

public class TrackSpin : MonoBehaviour
{
    void FixedUpdate()
    {
        transform.Rotate(new Vector3(0f, 0f, 0.0001f), Space.Self);
    }
}
