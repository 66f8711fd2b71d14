/*
 * Drives a physics board from player input and can replay recorded frames in place of that input.
 * Update latches the jump press, and FixedUpdate either steers the rigidbody, with
 * CheckGroundStatus choosing between ground alignment and air flips, or, while isPuppet is set,
 * calls PlayFrameData and eases the transform toward the latest frame. Replay must run first to
 * start playback: it stores the current pose, turns off recording and physics, backs up the chosen
 * queue on po and applies its first 49-byte frame. When that queue runs dry, PlayFrameData refills
 * it from the backup and hands control back.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
public class SlingBotController : MonoBehaviour
{
    public Rigidbody boardrb;
    public bool m_IsGrounded = true;
    public Animator m_Animator;
    public float m_TurnAmount;
    public float m_ForwardAmount;
    public bool m_Crouching;
    public bool turning;
    public bool flipping;
    Vector3 m_Move;
    bool m_Jump, jumpPressed;
    public bool isPuppet = false;
    public playerObserver po;
    /// <summary>
    /// Pose taken when a replay starts and put back once the replayed queue is empty.
    /// </summary>
    public Vector3 posAtReplay = Vector3.zero;
    public Quaternion rotAtReplay = Quaternion.identity;
    Vector3 upVector = Vector3.up;
    Quaternion vertRot;
    public Vector3 m_GroundNormal = Vector3.up;
    /// <summary>
    /// Pose, velocity and ground flag decoded from the most recent replay frame; during playback
    /// the transform is eased toward puppetpos and puppetrot.
    /// </summary>
    Vector3 puppetpos;
    Quaternion puppetrot;
    public Vector3 puppetvel;
    bool puppetonground = false;
    public UnityEngine.UI.Text debugText;
    /// <summary>
    /// Timestamp of the current replay frame (ts) and of the one before it (lts); with replaytimer
    /// they give the interpolation fraction.
    /// </summary>
    double ts;
    double lts = 0;
    /// <summary>
    /// Selects the queue on po to replay: 0 the live frame queue, 1 speed, 2 distance, 3 combo
    /// record, as set by the methods below.
    /// </summary>
    public int replayType = 0;
    /// <summary>
    /// Copy of the selected queue taken before any frame is dequeued, so the queue can be rebuilt
    /// when playback ends.
    /// </summary>
    public byte[][] replayBackup;
    public int replayFrames = 0;
    void Start()
    {
        m_Animator.applyRootMotion = false;
    }
    public void ReplaySpeedRecord()
    {
        replayType = 1;
        Replay();
    }
    public void ReplayDistanceRecord()
    {
        replayType = 2;
        Replay();
    }
    public void ReplayComboRecord()
    {
        replayType = 3;
        Replay();
    }
    /// <summary>
    /// Precondition: the selected queue holds at least one frame, since Queue.Dequeue throws when
    /// it is empty.
    /// </summary>
    public void Replay()
    {
        posAtReplay = transform.position;
        rotAtReplay = transform.rotation;
        // Hiding the replay buttons also keeps the r-key check in FixedUpdate from restarting a
        // replay that is already running.
        po.replayButton.gameObject.SetActive(false);
        po.replayComboRecordButton.gameObject.SetActive(false);
        po.replayDistRecordButton.gameObject.SetActive(false);
        po.replaySpdRecordButton.gameObject.SetActive(false);
        po.recording = false;
        isPuppet = true;
        // While kinematic, the rigidbody no longer reacts to forces, so the transform follows only
        // the frame data.
        boardrb.isKinematic = true;
        byte[] data = new byte[49];
        switch (replayType)
        {
            case 0:
                // ToArray copies every frame still queued, including the one Dequeue is about to
                // remove.
                replayBackup = po.frameData.ToArray();
                lock (po.frameDataLock)
                {
                    data = po.frameData.Dequeue();
                }
                break;
            case 1:
                replayBackup = po.spdRecordData.ToArray();
                data = po.spdRecordData.Dequeue();
                break;
            case 2:
                replayBackup = po.distRecordData.ToArray();
                data = po.distRecordData.Dequeue();
                break;
            case 3:
                replayBackup = po.comboRecordData.ToArray();
                data = po.comboRecordData.Dequeue();
                break;
        }
        // Frame layout, 49 bytes: position floats at 0, 4, 8; rotation w at 12 then x, y, z at 16,
        // 20, 24; velocity at 28, 32, 36; ground flag at 40; double timestamp at 41.
        puppetpos = new Vector3(System.BitConverter.ToSingle(data, 0), System.BitConverter.ToSingle(data, 4), System.BitConverter.ToSingle(data, 8));
        puppetrot = new Quaternion(System.BitConverter.ToSingle(data, 16), System.BitConverter.ToSingle(data, 20), System.BitConverter.ToSingle(data, 24), System.BitConverter.ToSingle(data, 12));
        puppetvel = new Vector3(System.BitConverter.ToSingle(data, 28), System.BitConverter.ToSingle(data, 32), System.BitConverter.ToSingle(data, 36));
        puppetonground = System.BitConverter.ToBoolean(data, 40);
        ts = System.BitConverter.ToDouble(data, 41);
        transform.position = puppetpos;
        transform.rotation = puppetrot;
        m_Animator.SetBool("OnGround", puppetonground);
        // Starting replaytimer at the first timestamp means the next PlayFrameData call, which
        // adds a positive deltaTime, dequeues the second frame at once.
        replaytimer = ts;
        lts = 0;
    }
	void Update () {
        if (!isPuppet)
        {
            // read inputs
            jumpPressed = UnityStandardAssets.CrossPlatformInput.CrossPlatformInputManager.GetButtonDown("Jump");
            // GetButtonDown is true only for the frame of the press, so it is read here and
            // latched in m_Jump until FixedUpdate uses and clears it; a latched jump is dropped
            // once the board leaves the ground.
            if (m_Jump && !m_IsGrounded)
            {
                m_Jump = false;
            }
            if (jumpPressed && !m_Jump && m_IsGrounded)
            {
                m_Jump = true;
            }

        }
        
    }
    double replaytimer = 0;
    /// <summary>
    /// Called each physics step during playback: it advances replaytimer and consumes a frame only
    /// once the timer passes ts, so frames are spaced by their recorded timestamps rather than by
    /// physics steps.
    /// </summary>
    void PlayFrameData()
    {
        replaytimer += Time.deltaTime;
        if (replaytimer > ts)
        {
            int count = 0;
            switch(replayType)
            {
                case 0:
                    count = po.frameData.Count;
                    break;
                case 1:
                    count = po.spdRecordData.Count;
                    break;
                case 2:
                    count = po.distRecordData.Count;
                    break;
                case 3:
                    count = po.comboRecordData.Count;
                    break;
            }
            if (count > 0)
            {
                puppetonground = true;
                byte[] data = new byte[49];
                switch (replayType)
                {
                    case 0:
                        lock (po.frameDataLock)
                        {
                            data = po.frameData.Dequeue();
                        }
                        break;
                    case 1:
                        data = po.spdRecordData.Dequeue();
                        break;
                    case 2:
                        data = po.distRecordData.Dequeue();
                        break;
                    case 3:
                        data = po.comboRecordData.Dequeue();
                        break;
                }
                puppetpos = new Vector3(System.BitConverter.ToSingle(data, 0), System.BitConverter.ToSingle(data, 4), System.BitConverter.ToSingle(data, 8));
                puppetrot = new Quaternion(System.BitConverter.ToSingle(data, 16), System.BitConverter.ToSingle(data, 20), System.BitConverter.ToSingle(data, 24), System.BitConverter.ToSingle(data, 12));
                puppetvel = new Vector3(System.BitConverter.ToSingle(data, 28), System.BitConverter.ToSingle(data, 32), System.BitConverter.ToSingle(data, 36));
                puppetonground = System.BitConverter.ToBoolean(data, 40);
                // Shift the window: the old target time becomes the start of the new interpolation
                // span.
                lts = ts;
                ts = System.BitConverter.ToDouble(data, 41);
                // Units per second times 3.6 gives km/h; a speed of 12.5 shows as 45km/h.
                float aveVel = Mathf.Round(puppetvel.magnitude * 3.6f);
                po.Velocity.text = aveVel.ToString() + "km/h";
                // Integer KB estimate from the frame queue count: 300 frames times 49 divided by
                // 1024 gives 14.
                debugText.text = "FrameData: " + (po.frameData.Count*49/1024).ToString() + "KB @ " + ts.ToString();
            }
            else
            {
                // Queue exhausted: rebuild it from the backup, which still holds the first frame,
                // so the same recording can play again.
                switch (replayType)
                {
                    case 0:
                        po.frameData = new Queue<byte[]>(replayBackup);
                        replayBackup = null;
                        break;
                    case 1:
                        po.spdRecordData = new Queue<byte[]>(replayBackup);
                        replayBackup = null;
                        break;
                    case 2:
                        po.distRecordData = new Queue<byte[]>(replayBackup);
                        replayBackup = null;
                        break;
                    case 3:
                        po.comboRecordData = new Queue<byte[]>(replayBackup);
                        replayBackup = null;
                        break;
                }
                // Resetting to 0 makes a later r-key replay use the live queue.
                replayType = 0;
                transform.position = posAtReplay;
                transform.rotation = rotAtReplay;
                isPuppet = false;
                replaytimer = 0;
                po.recording = true;
                boardrb.isKinematic = false;
            }
        }
    }
	void FixedUpdate () {
	    if (!isPuppet)
        {
            float h = UnityStandardAssets.CrossPlatformInput.CrossPlatformInputManager.GetAxis("Horizontal");
            float v = UnityStandardAssets.CrossPlatformInput.CrossPlatformInputManager.GetAxis("Vertical");
            float rotate = UnityStandardAssets.CrossPlatformInput.CrossPlatformInputManager.GetAxis("Flip");
            // GetKey is true on every step the key is held; Replay hides replayButton, so holding
            // r starts only one replay.
            if (Input.GetKey("r") && po.replayButton.gameObject.activeSelf)
            {
                Replay();
            }
            // Axis values within 0.01 of zero count as no input.
            if (Mathf.Abs(h) > 0.01f)
            {
                turning = true;
            }
            else
            {
                turning = false;
            }
            if (Mathf.Abs(rotate) > 0.01f)
            {
                flipping = true;
            }
            else
            {
                flipping = false;
            }
            // Runs after flipping is set, because a ground hit within 5 units clears it and turns
            // the flip into an upright correction.
            CheckGroundStatus();
            if (!m_IsGrounded && flipping)
            {
                if (rotate > 0)
                {
                    boardrb.AddRelativeTorque(0f, 0f, 1000f);
                }
                else
                {
                    boardrb.AddRelativeTorque(0f, 0f, -1000f);
                }
            }
            else
            {
                // Rotation that brings the board's up onto the ground normal (world up when
                // airborne), blended 60% per step on the ground and 20% in the air.
                vertRot = Quaternion.FromToRotation(transform.up, m_GroundNormal) * transform.rotation;
                if (m_IsGrounded)
                {
                    transform.rotation = Quaternion.Slerp(transform.rotation, vertRot, 0.6f);
                }
                else
                {
                    transform.rotation = Quaternion.Slerp(transform.rotation, vertRot, 0.2f);
                }
            }
            // Vertical input pushes along the board's -right axis; v = 1 gives an impulse of 50,
            // applied only while grounded.
            m_Move = v * -transform.right;
            m_Move *= 50f;
            m_ForwardAmount = transform.InverseTransformDirection(m_Move).z;
            if (m_IsGrounded)
            {
                boardrb.AddForce(m_Move, ForceMode.Impulse);
            }
            // Yaw torque about world up applies both on the ground and in the air; h = 0.5 gives
            // an impulse of 1.
            boardrb.AddTorque(new Vector3(0, h*2, 0), ForceMode.Impulse);
            m_Move = Vector3.ProjectOnPlane(m_Move, m_GroundNormal);

            if (m_Jump)
            {
                // Jump speed is half the current speed capped at 8: a speed of 10 adds 5 along the
                // board's up, a speed of 20 adds 8.
                float jumpForce = boardrb.velocity.magnitude / 2;
                if (jumpForce > 8)
                {
                    jumpForce = 8;
                }
                boardrb.velocity = boardrb.transform.up * jumpForce + boardrb.velocity;
                m_IsGrounded = false;
            }
            UpdateAnimator(m_Move, m_Jump);
            // Cleared every step so one latched press gives exactly one jump.
            m_Jump = false;
        }
        else
        {
            PlayFrameData();
            m_Animator.SetBool("OnGround", puppetonground);
            if (transform.position != puppetpos)
            {
                // Fraction of the span between the previous and current frame times; lts 1.0, ts
                // 1.2 and replaytimer 1.1 give 0.5. Lerp clamps it to 0..1 and starts from the
                // current transform, so each step closes that share of the remaining gap.
                double tslerp = (replaytimer - lts) / (ts - lts);
                transform.position = Vector3.Lerp(transform.position, puppetpos, (float)tslerp);
            }
            if (transform.rotation != puppetrot)
            {
                double tslerp = (replaytimer - lts) / (ts - lts);
                transform.rotation = Quaternion.Lerp(transform.rotation, puppetrot, (float)tslerp);
            }
        }
	}
    /// <summary>
    /// Passes crouch and ground state to the animator each step, and on a jump step the vertical
    /// velocity as Jump.
    /// </summary>
    void UpdateAnimator(Vector3 move, bool jump)
    {
        m_Animator.applyRootMotion = false;
        m_Animator.SetBool("Crouch", m_Crouching);
        m_Animator.SetBool("OnGround", m_IsGrounded);
        if (jump)
        {
            m_Animator.SetFloat("Jump", boardrb.velocity.y);
        }
    }
    /// <summary>
    /// Casts a sphere of radius 0.2 for 50 units down from half a unit above the board; any hit
    /// tagged ground within 5 cancels flipping, one within 1 marks the board grounded, and the
    /// normal of the last tagged hit in the returned array is kept.
    /// </summary>
    void CheckGroundStatus()
    {
        upVector = Vector3.up;
        m_IsGrounded = false;
        RaycastHit[] hits = Physics.SphereCastAll(transform.position + Vector3.up * 0.5f, 0.2f, -Vector3.up,50f);
        if (hits.Length > 0)
        {
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.tag == "ground")
                {
                    if(hit.distance < 5)
                    {
                        flipping = false;
                    }
                    if (hit.distance < 1f)
                    {
                        m_IsGrounded = true;
                    }
                    m_GroundNormal = hit.normal;
                }               
            }
        }
        // When airborne, the normal falls back to world up so the alignment in FixedUpdate levels
        // the board.
        if (!m_IsGrounded)
        {
            m_GroundNormal = Vector3.up;
        }
    }
}
