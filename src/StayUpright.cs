/*
 * Each physics step rotates the object halfway toward pointing its up axis at world up.
 */
using UnityEngine;

public class StayUpright : MonoBehaviour
{
    void FixedUpdate()
    {
        Quaternion vertRot = Quaternion.FromToRotation(transform.up, Vector3.up) * transform.rotation;
        transform.rotation = Quaternion.Slerp(transform.rotation, vertRot, 0.5f);
    }
}
