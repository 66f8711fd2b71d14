/*
 * Each physics step, it converts rigidbody speed to km/h, scores air time, turning and flipping
 * while airborne, and keeps speed, jump-length and combo-points records with their UI labels.
 * Every recording step also packs the player's pose, velocity, grounded flag and clock into a
 * 49-byte frame and appends it to frameData, which is trimmed near recordFrames entries. A new
 * record starts a pool task that waits five seconds, then copies that buffer under frameDataLock
 * into the matching record queue. That record's replay button appears once the copy is five
 * recorded seconds old. MovingAverage is a separate helper keeping a running mean over a sliding
 * window of samples.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Diagnostics;

public class playerObserver : MonoBehaviour
{
    public double Lat, Lon;
    public Text latlon;
    public Text Dir;
    public Text Velocity;
    public Text debugText;
    public Text playerScoreText;
    public Text speedRecordText;
    public Text distanceRecordText;
    public Text comboPointsRecordText;
    public Button replayButton;
    public Button replaySpdRecordButton;
    public Button replayDistRecordButton;
    public Button replayComboRecordButton;
    public Slider replaySlider;
    public GameObject Player;
    public Rigidbody prb;
    public SlingBotController sbc;
    public GameObject board;

    public Vector3 boardAngle;
    public float boardAngleF;
    public bool boardRotateForward, boardRotateBackward;

    /// <summary>
    /// curTime counts recorded seconds and advances only while recording; each record time holds
    /// curTime at the moment its snapshot was copied.
    /// </summary>
    public double curTime, spdRecordTime, distRecordTime, comboRecordtime;
    /// <summary>
    /// Oldest-first buffer of 49-byte frames written by RecordFrame; the replay slider follows its
    /// count.
    /// </summary>
    public Queue<byte[]> frameData = new Queue<byte[]>();
    // Held while frameData changes on the main thread or is copied on a pool thread.
    public readonly object frameDataLock = new object();
    /// <summary>
    /// Filled by the snap methods on a pool thread, which replace the whole queue with a fresh copy
    /// rather than editing it.
    /// </summary>
    public Queue<byte[]> spdRecordData = new Queue<byte[]>();
    public Queue<byte[]> distRecordData = new Queue<byte[]>();
    public Queue<byte[]> comboRecordData = new Queue<byte[]>();
    public int recordFrames = 1200;
    public bool recording = true;
    /// <summary>
    /// Score factors start at 1 and are multiplied on landing, so a factor left at 1 adds nothing
    /// to the product.
    /// </summary>
    public float playerScore, flipScore = 1, rotateScore = 1, airTimeScore = 1, distanceScore = 1;
    public float speedRecord, distanceRecord, comboPointsRecord, comboMultiplier = 1;
    public Vector3 playerAirTimeStartPos = Vector3.zero;

    public GameObject fairyPrefab_gn;
    public GameObject fairyPrefab_rd;
    GameObject fairyPixel;

    bool last_m_IsGrounded;

    Stopwatch frameTimer = new Stopwatch();
    float curVel;

    int frameCount;

    void Start()
    {
        frameTimer.Start();
        // Seeding the previous grounded state keeps the first step from being read as a takeoff or
        // a landing.
        last_m_IsGrounded = sbc.m_IsGrounded;
    }

    void spawnFairyPixel()
    {
        // Each call spawns two pixels, green two units behind the board and red two in front, both
        // given the player's velocity, which FairyPixel applies on its first physics step; a step
        // with turning and flipping together calls this three times, so six appear.
        fairyPixel = Instantiate(fairyPrefab_gn, board.transform.position + -board.transform.forward * 2, board.transform.rotation);
        fairyPixel.GetComponent<FairyPixel>().startVelocity = prb.velocity;
        fairyPixel = Instantiate(fairyPrefab_rd, board.transform.position + board.transform.forward * 2, board.transform.rotation);
        fairyPixel.GetComponent<FairyPixel>().startVelocity = prb.velocity;
    }
    void snapSpdRecData()
    {
        // Runs on a pool thread through Task.Run; the five-second sleep lets frames after the
        // record moment reach frameData before the copy. Each new record starts its own task, so
        // the last one to finish sets the stored copy and its time.
        Thread.Sleep(5000);
        lock (frameDataLock)
        {
            spdRecordData = new Queue<byte[]>(frameData.ToArray());
        }
        spdRecordTime = curTime;
    }

    void snapDistRecData()
    {
        Thread.Sleep(5000);
        lock (frameDataLock)
        {
            distRecordData = new Queue<byte[]>(frameData.ToArray());
        }
        distRecordTime = curTime;
    }

    void snapComboRecData()
    {
        Thread.Sleep(5000);
        lock (frameDataLock)
        {
            comboRecordData = new Queue<byte[]>(frameData.ToArray());
        }
        comboRecordtime = curTime;
    }

    void FixedUpdate()
    {
        // Metres per second times 3.6 gives km/h, rounded to a whole number: 12.5 m/s becomes 45.
        curVel = Mathf.Round((prb.velocity.magnitude * 3.6f));

        // Keeps the slider range matched to recordFrames if that value changes at run time.
        if (replaySlider.maxValue != recordFrames)
        {
            replaySlider.maxValue = recordFrames;
        }

        if (recording)
        {
            //new record? record replay
            if (curVel > speedRecord)
            {
                speedRecord = curVel;
                speedRecordText.text = speedRecord.ToString() + "km/h";
                Task.Run(()=>snapSpdRecData());
            }

            //jumping?
            if (!sbc.m_IsGrounded)
            {
                if (last_m_IsGrounded)//jump start
                {
                    playerAirTimeStartPos = Player.transform.position;
                }

                //combo
                if (sbc.turning && sbc.flipping)
                {
                    // The raised multiplier, 2 or 3 above 150 km/h, applies only to this step's
                    // additions below and is reset to 1 at the end of the airborne branch.
                    comboMultiplier = 2;
                    if(curVel > 150)
                    {
                        comboMultiplier++;
                    }
                    spawnFairyPixel();
                }

                //air time
                airTimeScore += 0.1f * comboMultiplier;

                //rotation
                if (sbc.turning)
                {
                    rotateScore += 0.01f * comboMultiplier;
                    spawnFairyPixel();
                }

                //spin
                if (sbc.flipping)
                {
                    flipScore += 0.01f * comboMultiplier;
                    spawnFairyPixel();
                }
                comboMultiplier = 1;
            }
            else
            {
                
                // Landing step: the player was airborne last step and is grounded now.
                if (!last_m_IsGrounded)//jump end
                {
                    //max distance?
                    if (playerAirTimeStartPos != Vector3.zero)
                    {
                        // Reached only when a takeoff position was saved, since Vector3.zero marks
                        // none; the start is cleared after measuring.
                        float jumpLen = Vector3.Distance(playerAirTimeStartPos, Player.transform.position);
                        if (jumpLen > distanceRecord)
                        {
                            distanceRecord = jumpLen;
                            distanceRecordText.text = Mathf.Round(distanceRecord).ToString() + "m";
                            Task.Run(() => snapDistRecData());
                        }
                        playerAirTimeStartPos = Vector3.zero;
                    }
                }

                //combo-o-meter
                if (airTimeScore > 1 || rotateScore > 1 || flipScore > 1)
                {
                    // Factors multiply: twenty airborne steps without turning or flipping give an
                    // air-time factor of 1 + 20 × 0.1 = 3 and so 3 points; all factors reset to 1
                    // right after.
                    float newPoints = airTimeScore * rotateScore * flipScore;
                    playerScore += newPoints;
                    playerScoreText.text = Math.Round(playerScore).ToString();

                    //max combo points?
                    if (newPoints > comboPointsRecord)
                    {
                        comboPointsRecord = newPoints;
                        comboPointsRecordText.text = Mathf.Round(comboPointsRecord).ToString();
                        Task.Run(() => snapComboRecData());
                    }
                }
                airTimeScore = 1;
                rotateScore = 1;
                flipScore = 1;
            }
        }

        // The slider shows how full the buffer is, read before this step's frame is added.
        frameCount = frameData.Count;
        replaySlider.value = frameCount;

        if (recording)
        { 
            // Inside FixedUpdate, Time.deltaTime is the fixed step length, so curTime advances one
            // physics step per recorded frame.
            curTime += Time.deltaTime;

            // A record button shows only when its copy exists and more than five recorded seconds
            // have passed since the copy was taken.
            if (comboRecordData.Count > 0 && comboRecordtime + 5 < curTime)
            {
                if (replayComboRecordButton.gameObject.activeSelf == false)
                {
                    replayComboRecordButton.gameObject.SetActive(true);
                }

            }
            else
            {
                if(replayComboRecordButton.gameObject.activeSelf == true)
                {
                    replayComboRecordButton.gameObject.SetActive(false);
                }

            }

            if (distRecordData.Count > 0 && distRecordTime + 5 < curTime)
            {
                if (replayDistRecordButton.gameObject.activeSelf == false)
                {
                    replayDistRecordButton.gameObject.SetActive(true);
                }

            }
            else
            {
                if (replayDistRecordButton.gameObject.activeSelf == true)
                {
                    replayDistRecordButton.gameObject.SetActive(false);
                }

            }

            if (spdRecordData.Count > 0 && spdRecordTime + 5 < curTime)
            {
                if (replaySpdRecordButton.gameObject.activeSelf == false)
                {
                    replaySpdRecordButton.gameObject.SetActive(true);
                }

            }
            else
            {
                if (replaySpdRecordButton.gameObject.activeSelf == true)
                {
                    replaySpdRecordButton.gameObject.SetActive(false);
                }

            }
            Velocity.text = curVel.ToString() + "km/h";

            // Buffer size estimate at 49 bytes per frame with integer division: 1200 frames × 49 =
            // 58800 bytes, shown as 57KB.
            debugText.text = "FrameData: " + (frameCount * 49 / 1024).ToString() + "KB @ " + curTime;

            RecordFrame();
            frameCount = frameData.Count;

            // These trims drop at most one frame per step, so a lowered recordFrames is reached
            // over several steps.
            if(spdRecordData.Count > recordFrames)
            {
                spdRecordData.Dequeue();
            }

            if (distRecordData.Count > recordFrames)
            {
                distRecordData.Dequeue();
            }

            if (comboRecordData.Count > recordFrames)
            {
                comboRecordData.Dequeue();
            }


            // Trimming after RecordFrame holds the count at recordFrames − 1 once full: with 1200,
            // the count reaches 1200, one frame goes, and 1199 remain. The replay button is shown
            // only from the step the buffer first fills.
            if (frameCount >= recordFrames)
            {
                lock (frameDataLock)
                {
                    frameData.Dequeue();
                }
                if (replayButton.gameObject.activeSelf == false)
                {
                    replayButton.gameObject.SetActive(true);
                }
            }
            else
            {
                if (replayButton.gameObject.activeSelf == true)
                {
                    replayButton.gameObject.SetActive(false);
                }
            }


        }

        // Saved last so the next step can tell takeoff and landing apart from continued flight or
        // riding.
        last_m_IsGrounded = sbc.m_IsGrounded;

    }


    void RecordFrame()
    {
        // Layout: position x, y, z at bytes 0–11, rotation w, x, y, z at 12–27, velocity x, y, z
        // at 28–39, grounded flag at 40, curTime as a double at 41–48. BitConverter uses the
        // machine's byte order, so a reader must decode with the same order.
        byte[] frameBytes = new byte[49]; //4 bytes per float pls

        //unity pos

        Buffer.BlockCopy(BitConverter.GetBytes(Player.transform.position.x), 0, frameBytes, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(Player.transform.position.y), 0, frameBytes, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(Player.transform.position.z), 0, frameBytes, 8, 4);

        //unity rot
        Buffer.BlockCopy(BitConverter.GetBytes(Player.transform.rotation.w), 0, frameBytes, 12, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(Player.transform.rotation.x), 0, frameBytes, 16, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(Player.transform.rotation.y), 0, frameBytes, 20, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(Player.transform.rotation.z), 0, frameBytes, 24, 4);

        //unity vel
        Buffer.BlockCopy(BitConverter.GetBytes(prb.velocity.x), 0, frameBytes, 28, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(prb.velocity.y), 0, frameBytes, 32, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(prb.velocity.z), 0, frameBytes, 36, 4);

        //unity grounded
        Buffer.BlockCopy(BitConverter.GetBytes(sbc.m_IsGrounded), 0, frameBytes, 40, 1);

        Buffer.BlockCopy(BitConverter.GetBytes(curTime), 0, frameBytes, 41, 8);

        // Enqueued under the lock because a snap task may be copying the queue at the same time.
        lock (frameDataLock)
        {
            frameData.Enqueue(frameBytes);
        }
    }

    public void EndGame()
    {
        Application.Quit();
    }

}

/// <summary>
/// Running mean of the latest windowSize samples, kept with a running sum so each update avoids
/// re-adding the whole window.
/// </summary>
public class MovingAverage
{
    private Queue<float> samples = new Queue<float>();

    public int windowSize = 16;
    private float sampleAccumulator;

    public float Average { get; private set; }

    /// <summary>
    /// Adds the sample to the sum, trims the oldest ones, then divides: with windowSize 2, samples
    /// 4, 6, 8 leave 6 and 8, a sum of 14 and an Average of 7.
    /// </summary>
    public void ComputeAverage(float newSample)
    {
        sampleAccumulator += newSample;
        samples.Enqueue(newSample);

        while (samples.Count > windowSize)
        {
            // Old samples are removed until at most windowSize remain, so a shrunk windowSize
            // applies at once.
            sampleAccumulator -= samples.Dequeue();
        }

        // If windowSize is 0 or less, the loop empties the queue and this division gives NaN or
        // infinity.
        Average = sampleAccumulator / samples.Count;
    }
}
