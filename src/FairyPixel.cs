using UnityEngine;
using System.Diagnostics;

public class FairyPixel : MonoBehaviour
{
    public Vector3 startVelocity;
    Rigidbody rb;
    public float headUpForce = 9.9f;
    Stopwatch sw = new Stopwatch();

    void Start()
    {
        sw.Start();
        rb = GetComponent<Rigidbody>();
    }

    void FixedUpdate()
    {
        // Set by the spawner after Instantiate. It is applied once with a random kick, then zeroed
        // so later steps only add the upward force.
        if (startVelocity != Vector3.zero)
        {
            rb.AddForce(startVelocity, ForceMode.VelocityChange);
            rb.AddForce(new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)), ForceMode.Impulse);
            startVelocity = Vector3.zero;
        }
        rb.AddForce(Vector3.up * headUpForce, ForceMode.Acceleration);
        // Stopwatch measures real time, so the 10 s lifetime ignores Time.timeScale.
        if(sw.ElapsedMilliseconds > 10000)
        {
            Destroy(gameObject);
        }
    }
}
public class headUp : MonoBehaviour
{
    Rigidbody rb;
    public float headUpForce = 9.9f;


    void Start()
    {
        rb = GetComponent<Rigidbody>();
    }

    void FixedUpdate()
    {
        rb.AddForce(Vector3.up * headUpForce, ForceMode.Acceleration);
    }
}
