/*
 * Checks the game end to end: each test builds the scene with Ride.Build and feeds it input lines
 * through Ride.Play, unpaced, so frames run as fast as they can. A few tests instead put one
 * object alone in the scene to check a single behaviour. Scene, input and frame count are static,
 * so each test starts from Build or Alone, which clear them. Game time advances in 0.02 s frames,
 * but record clips and fairy lifetimes follow real time, so those tests sleep the thread between
 * lines. Helpers drive the board to the deck's edge and off it, and read poses back out of
 * recorded frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine's scene and input are static, as in Unity: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test for each thing the game does, through the scene that the example builds and the player's input lines.
/// </summary>
public class GameTests
{
    /// <summary>
    /// Unpaced: real time passes only in the tests' Thread.Sleep calls, not while frames run.
    /// </summary>
    static void Play(playerObserver po, string line) => Ride.Play(po, line, false);

    /// <summary>
    /// Prefabs are outside SceneManager.objects, so only live fairies are counted.
    /// </summary>
    static int Fairies() => SceneManager.objects.Count(o => o.GetComponent<FairyPixel>() != null);

    /// <summary>
    /// Horizontal speed only, so a jump's or fall's vertical speed does not count.
    /// </summary>
    static float Flat(Vector3 v) => new Vector3(v.x, 0, v.z).magnitude;

    // A recorded frame's position, rotation (w at 12) and velocity.
    static Vector3 At(byte[] frame, int offset) =>
        new Vector3(BitConverter.ToSingle(frame, offset), BitConverter.ToSingle(frame, offset + 4), BitConverter.ToSingle(frame, offset + 8));

    /// <summary>
    /// Reads x, y and z from bytes 16, 20 and 24 and w from byte 12; the replay tests compare poses
    /// built from these.
    /// </summary>
    static Quaternion Rotation(byte[] frame) =>
        new Quaternion(BitConverter.ToSingle(frame, 16), BitConverter.ToSingle(frame, 20), BitConverter.ToSingle(frame, 24), BitConverter.ToSingle(frame, 12));

    /// <summary>
    /// Vertical=1 pushes the unturned board toward −x. It drives from x = 380 until it passes −399,
    /// one frame per call, so the check runs every frame and it stops within one frame of the
    /// deck's end at −400.
    /// </summary>
    static playerObserver RideToTheEdge()
    {
        playerObserver po = Ride.Build();
        while (po.board.transform.position.x > -399)
        {
            Play(po, "0.02 Vertical=1");
        }
        return po;
    }

    // Off the deck's edge turning and flipping, to the landing: the scores' product before it, and
    // the take-off and landing positions.
    static (float product, Vector3 takeOff, Vector3 landing) FlyOff(playerObserver po)
    {
        // Tricks are held from the edge, so the board is already turning and flipping on its first
        // frame in the air.
        while (po.sbc.m_IsGrounded)
        {
            Play(po, "0.02 Horizontal=1 Flip=1");
        }
        Vector3 takeOff = po.playerAirTimeStartPos, landing;
        float product;
        // The product is read before each frame, so the value returned is the last one before the
        // landing frame resets the scores.
        do
        {
            product = po.airTimeScore * po.rotateScore * po.flipScore;
            landing = po.board.transform.position;
            Play(po, "0.02 Horizontal=1 Flip=1");
        }
        while (!po.sbc.m_IsGrounded);
        return (product, takeOff, landing);
    }

    [Fact]
    public void RidePushesAlongMinusRightOnTheGroundOnlyTurnsLinesUpAndShowsKmh()
    {
        playerObserver po = Ride.Build();
        Transform board = po.board.transform;
        // Tilted 20° about forward, so the first check shows that riding on the ground brings the
        // board's up back to world up.
        board.rotation = Quaternion.AngleAxis(20, Vector3.forward);
        Play(po, "1 Vertical=1");
        Assert.True(board.up.y > 0.9999f);
        Vector3 v = po.prb.velocity;
        // The velocity's direction lies along the board's −right within 0.01.
        Assert.True(Vector3.Distance(v / v.magnitude, -board.right) < 0.01f);
        Play(po, "0.02");
        Assert.Equal(Mathf.Round(v.magnitude * 3.6f) + "km/h", po.Velocity.text);

        Vector3 heading = board.right;
        // Turning on the ground changes the heading.
        Play(po, "0.5 Vertical=1 Horizontal=1");
        Assert.True(Vector3.Distance(heading, board.right) > 0.01f);

        // Once the board is in the air, Vertical no longer pushes it, so the 0.25 drag lowers the
        // horizontal speed.
        Play(po, "0.02 Jump");
        Play(po, "0.2");
        Assert.False(po.sbc.m_IsGrounded);
        float speed = Flat(po.prb.velocity);
        Play(po, "0.1 Vertical=1");
        Assert.True(Flat(po.prb.velocity) < speed);
    }

    [Fact]
    public void JumpLiftsByHalfTheSpeedAtMostEightOnlyOnTheGround()
    {
        playerObserver po = Ride.Build();
        Animator animator = po.sbc.m_Animator;
        Play(po, "0.4 Vertical=1");
        Assert.True(po.sbc.m_IsGrounded && animator.GetBool("OnGround"));
        Play(po, "0.02 Jump");
        float speed = po.prb.velocity.magnitude;
        Play(po, "0.02");
        // After 0.4 s of riding the jump lifts by half the speed: at 10 m/s, about 5 m/s upward,
        // within 0.25.
        Assert.Equal(speed / 2, po.prb.velocity.y, 0.25f);

        // Pressed in a frame that runs no physics step, the jump still comes at the next step.
        Play(po, "0.4 Vertical=1");
        // Pressed directly, then followed by two frames without a physics step. The press is
        // cleared at the end of the first one, yet the next stepped frame still takes off.
        UnityStandardAssets.CrossPlatformInput.CrossPlatformInputManager.SetButtonDown("Jump");
        SceneManager.Frame(false);
        SceneManager.Frame(false);
        Play(po, "0.02");
        Assert.False(po.sbc.m_IsGrounded);

        // After 3 s more the speed is over 20 m/s, so half of it would pass 8; the lift is held to
        // 8.
        Play(po, "3 Vertical=1");
        Play(po, "0.02 Jump");
        Assert.True(po.prb.velocity.magnitude > 20);
        Play(po, "0.02");
        Assert.Equal(8, po.prb.velocity.y, 0.25f);

        Play(po, "0.3");
        Assert.False(po.sbc.m_IsGrounded || animator.GetBool("OnGround"));
        float rising = po.prb.velocity.y;
        // Jump in the air adds no lift: gravity keeps lowering the vertical speed.
        Play(po, "0.02 Jump");
        Play(po, "0.02");
        Assert.True(po.prb.velocity.y < rising);
    }

    /// <summary>
    /// Plays one frame with the given input and checks how much each score rose and how many
    /// fairies appeared in that frame.
    /// </summary>
    static void Step(playerObserver po, string input, float airTime, float rotate, float flip, int fairies)
    {
        float a = po.airTimeScore, r = po.rotateScore, f = po.flipScore;
        int n = Fairies();
        Play(po, "0.02 " + input);
        Assert.Equal(airTime, po.airTimeScore - a, 0.0001f);
        Assert.Equal(rotate, po.rotateScore - r, 0.0001f);
        Assert.Equal(flip, po.flipScore - f, 0.0001f);
        Assert.Equal(fairies, Fairies() - n);
    }

    [Fact]
    public void AirTricksRaiseTheScoresCombosDoubleAndTripleAndFlipStopsNearTheGround()
    {
        playerObserver po = RideToTheEdge();
        while (po.sbc.m_IsGrounded)
        {
            Play(po, "0.02 Vertical=1");
        }
        Assert.True(po.prb.velocity.magnitude * 3.6f > 151);
        // Per frame, one trick adds 0.1 air time, two tricks add 0.2, and two tricks above 150
        // km/h add 0.3. Rotate and flip each gain a tenth of that, and a two-trick frame makes 6
        // fairies where one trick makes 2.
        Step(po, "Horizontal=1 Flip=1", 0.3f, 0.03f, 0.03f, 6);
        while (po.prb.velocity.magnitude * 3.6f > 149)
        {
            Step(po, "Horizontal=1", 0.1f, 0.01f, 0, 2);
        }
        Step(po, "Horizontal=1 Flip=1", 0.2f, 0.02f, 0.02f, 6);
        Step(po, "Flip=1", 0.1f, 0, 0.01f, 2);
        Assert.True(po.sbc.flipping);

        // The deck's top is at 12 m and the floor's at 0. Below 4.5 m, Flip still counts air time
        // but adds no flip score, makes no fairies and stops the flip.
        while (po.board.transform.position.y > 4.5f)
        {
            Play(po, "0.02");
        }
        Step(po, "Flip=1", 0.1f, 0, 0, 0);
        Assert.False(po.sbc.flipping);
    }

    [Fact]
    public void LandingAddsTheProductOfTheScoresAndResetsThem()
    {
        playerObserver po = RideToTheEdge();
        // The landing adds the product of the three scores, read just before it, to the player's
        // score, and sets each score back to 1.
        float product = FlyOff(po).product;
        Assert.True(product > 10);
        Assert.Equal(product, po.playerScore);
        Assert.Equal(Math.Round(product).ToString(), po.playerScoreText.text);
        Assert.Equal(new[] { 1f, 1f, 1f }, new[] { po.airTimeScore, po.rotateScore, po.flipScore });
    }

    [Fact]
    public void RecordsUpdateTheirTextsCopyTheirClips5sLaterAndShowTheirButtons5sAfter()
    {
        playerObserver po = RideToTheEdge();
        // The speed record was already set on the run to the edge, which passes 150 km/h.
        Assert.Equal(po.speedRecord + "km/h", po.speedRecordText.text);
        Assert.True(po.speedRecord > 150);
        (float product, Vector3 takeOff, Vector3 landing) = FlyOff(po);
        // The distance record is the straight line from take-off to landing.
        Assert.Equal(Vector3.Distance(takeOff, landing), po.distanceRecord, 0.001f);
        Assert.Equal(Mathf.Round(po.distanceRecord) + "m", po.distanceRecordText.text);
        Assert.Equal(product, po.comboPointsRecord);
        Assert.Equal(Mathf.Round(product).ToString(), po.comboPointsRecordText.text);
        // Right after the landing, the distance and combo clips are still empty; they are copied
        // only later, on pool threads.
        Assert.Empty(po.distRecordData);
        Assert.Empty(po.comboRecordData);

        // A real-time wait past the 5 s that each copy sleeps. No frame runs meanwhile, so every
        // clip equals the buffer as it stood at the landing.
        Thread.Sleep(5500);
        Assert.All(new[] { po.spdRecordData, po.distRecordData, po.comboRecordData }, clip => Assert.Equal(po.frameData, clip));
        var buttons = new[] { po.replaySpdRecordButton, po.replayDistRecordButton, po.replayComboRecordButton };
        // The buttons show between 4.9 s and 5.1 s of game time after the records, counted in
        // frames rather than in real time.
        Play(po, "4.9");
        Assert.All(buttons, b => Assert.False(b.gameObject.activeSelf));
        Play(po, "0.2");
        Assert.All(buttons, b => Assert.True(b.gameObject.activeSelf));
    }

    [Fact]
    public void RollingBufferRecordsA49ByteFrameAStepUpToRecordFrames()
    {
        playerObserver po = Ride.Build();
        Play(po, "0.2");
        // 0.2 s is 10 frames, so the buffer holds 10 frames; byte 4 of the newest is the board's
        // height.
        Assert.Equal(10, po.frameData.Count);
        Assert.Equal(po.board.transform.position.y, BitConverter.ToSingle(po.frameData.Last(), 4));
        // After 23.8 s in all, the buffer is not yet long enough to show the replay button.
        Play(po, "23.6");
        Assert.False(po.replayButton.gameObject.activeSelf);
        Play(po, "1");
        // After 24.8 s the buffer holds recordFrames − 1 frames of 49 bytes each; the slider shows
        // that count against recordFrames.
        Assert.Equal(po.recordFrames - 1, po.frameData.Count);
        Assert.All(po.frameData, frame => Assert.Equal(49, frame.Length));
        Assert.Equal(po.frameData.Count, po.replaySlider.value);
        Assert.Equal(po.recordFrames, po.replaySlider.maxValue);
        Assert.StartsWith("FrameData: 57KB @ ", po.debugText.text);
        Assert.True(po.replayButton.gameObject.activeSelf);
    }

    [Fact]
    public void ReplayOfTheLastRunFollowsItsPosesAndRestoresPoseBufferControlAndRecording()
    {
        playerObserver po = Ride.Build();
        SlingBotController sbc = po.sbc;
        Transform board = po.board.transform;
        // Holding r before the buffer is full enough starts no replay.
        Play(po, "1 Vertical=1 r");
        Assert.False(sbc.isPuppet);
        Play(po, "24 Vertical=0.3 Horizontal=0.1");
        Vector3 pos = board.position;
        Quaternion rot = board.rotation;
        byte[][] run = po.frameData.ToArray();

        // R starts the replay: the board becomes a kinematic puppet, recording stops, the button
        // hides, and the board takes the first recorded rotation.
        Play(po, "0.02 r");
        Assert.True(sbc.isPuppet && sbc.boardrb.isKinematic && !po.recording && !po.replayButton.gameObject.activeSelf);
        Assert.True(board.rotation == Rotation(run[0]));

        Play(po, "2");
        // The replay consumes frames from the front of the buffer. With a run of 1200 frames, 101
        // frames in, 1099 remain, so the board shows run[100].
        byte[] shown = run[run.Length - po.frameData.Count - 1];
        Assert.True(board.position == At(shown, 0));
        Assert.Equal(Mathf.Round(At(shown, 28).magnitude * 3.6f) + "km/h", po.Velocity.text);

        int frames = 101; // the R frame and the 100 above
        while (sbc.isPuppet)
        {
            Play(po, "0.02");
            frames++;
        }
        // The replay lasts as many frames as the run held, within two either way.
        Assert.InRange(frames, run.Length - 2, run.Length + 2);
        // The frame recorded as recording returns holds the pose from before the replay.
        byte[] back = po.frameData.Last();
        Assert.True(pos == At(back, 0) && rot == Rotation(back));
        // Afterwards the buffer is the old run shifted by one, with the restore frame as its
        // newest entry.
        Assert.Equal(run.Skip(1), po.frameData.Take(run.Length - 1));
        Assert.True(po.recording && !sbc.boardrb.isKinematic);
    }

    [Fact]
    public void ReplayOfEachRecordPlaysItsClipAndRestoresIt()
    {
        playerObserver po = RideToTheEdge();
        FlyOff(po);
        Thread.Sleep(5500);
        // 5.2 s of game time has the three record buttons showing.
        Play(po, "5.2");
        var clips = new (string button, Func<Queue<byte[]>> clip)[]
        {
            ("speed", () => po.spdRecordData), ("distance", () => po.distRecordData), ("combo", () => po.comboRecordData),
        };
        foreach ((string button, Func<Queue<byte[]>> clip) in clips)
        {
            byte[][] frames = clip().ToArray();
            Play(po, "0.02 " + button);
            Assert.True(po.sbc.isPuppet);
            // One frame after the click, the clip has two frames fewer and the board stands at its
            // second frame's position.
            Assert.Equal(frames.Length - 2, clip().Count);
            Assert.True(Vector3.Distance(At(frames[1], 0), po.board.transform.position) < 0.001f);
            while (po.sbc.isPuppet)
            {
                Play(po, "0.02");
            }
            // When the replay ends, the clip holds all its frames again, so it can be replayed.
            Assert.Equal(frames, clip());
        }
    }

    [Fact]
    public void FairyPixelsStartWithTheBoardsVelocityRiseByHeadUpForceAndDieAfter10s()
    {
        playerObserver po = Ride.Build();
        Play(po, "3 Vertical=1");
        Play(po, "0.02 Jump");
        Play(po, "0.3");
        Vector3 boardVelocity = po.prb.velocity;
        // One turning frame in the air; by 0.04 s later the two fairies it made are in the scene.
        Play(po, "0.02 Horizontal=1");
        Play(po, "0.04");
        Rigidbody[] pixels = SceneManager.objects.Where(o => o.GetComponent<FairyPixel>() != null).Select(o => o.GetComponent<Rigidbody>()).ToArray();
        Assert.Equal(2, pixels.Length);
        // Each fairy starts within 2.5 m/s of the board's velocity, and the two fairies'
        // velocities differ from each other.
        Assert.All(pixels, p => Assert.InRange(Vector3.Distance(p.velocity, boardVelocity), 0, 2.5f));
        Assert.True(pixels[0].velocity != pixels[1].velocity);

        float rising = pixels[0].velocity.y;
        Play(po, "1");
        // Over 1 s (50 steps) a fairy's vertical speed rises by headUpForce − 9.81: its push
        // upward less gravity.
        Assert.Equal((pixels[0].GetComponent<FairyPixel>().headUpForce - 9.81f) * 1, pixels[0].velocity.y - rising, 0.001f);
        // Only about 4.4 s of game time has run, so the fairies are removed by a real-time
        // lifetime.
        Thread.Sleep(10100);
        Play(po, "0.02");
        Assert.Equal(0, Fairies());
    }

    /// <summary>
    /// Clears the scene and leaves one bare object in it, to test a single behaviour alone.
    /// </summary>
    static GameObject Alone(string name)
    {
        SceneManager.objects.Clear();
        var go = new GameObject(name);
        SceneManager.objects.Add(go);
        return go;
    }

    [Fact]
    public void HeadUpPushesItsBodyUpByHeadUpForceEachStep()
    {
        GameObject go = Alone("headUp");
        var rb = go.AddComponent<Rigidbody>();
        go.AddComponent<headUp>().headUpForce = 19.81f;
        for (int i = 0; i < 50; i++)
        {
            SceneManager.Frame();
        }
        // A force of 19.81 against gravity of 9.81 leaves 10 m/s² upward; over 50 steps of 0.02 s
        // that gives 10 m/s.
        Assert.Equal(10, rb.velocity.y, 0.001f);
    }

    [Fact]
    public void StayUprightTurnsHalfwayBackToWorldUpEachStep()
    {
        GameObject go = Alone("upright");
        go.transform.rotation = Quaternion.AngleAxis(90, Vector3.right);
        go.AddComponent<StayUpright>();
        SceneManager.Frame();
        // Tilted 90°, one step leaves up.y = cos 45°, so the body turned half of the way back.
        Assert.Equal(Math.Cos(Math.PI / 4), go.transform.up.y, 4);
    }

    [Fact]
    public void TrackSpinRollsAboutItsOwnZ()
    {
        GameObject go = Alone("track");
        Quaternion start = Quaternion.AngleAxis(90, Vector3.up);
        go.transform.rotation = start;
        go.AddComponent<TrackSpin>();
        for (int i = 0; i < 1000; i++)
        {
            SceneManager.Frame();
        }
        // 1000 frames add up to 0.1°, so each frame rolls it 0.0001° about its own z, applied on
        // the right of the starting rotation.
        Vector3 expected = start * Quaternion.AngleAxis(0.1f, Vector3.forward) * Vector3.right;
        Assert.InRange(Vector3.Distance(expected, go.transform.right), 0, 0.00002f);
    }

    [Fact]
    public void MovingAverageIsTheMeanOfTheLastWindowSizeSamplesAlsoAfterTheWindowShrinks()
    {
        var average = new MovingAverage();
        foreach (float sample in new[] { 2f, 4f, 6f })
        {
            average.ComputeAverage(sample);
        }
        // The mean of 2, 4 and 6 is 4.
        Assert.Equal(4f, average.Average);
        for (int i = 0; i < 16; i++)
        {
            average.ComputeAverage(10);
        }
        Assert.Equal(10f, average.Average);
        // With the window shrunk to 2, the next sample of 20 is averaged with the last 10: (10 +
        // 20) / 2 = 15.
        average.windowSize = 2;
        average.ComputeAverage(20);
        Assert.Equal(15f, average.Average);
    }

    [Fact]
    public void QuitEndsTheGame()
    {
        playerObserver po = Ride.Build();
        Play(po, "1 quit");
        Assert.True(Ride.quit);
        // Zero frames: once quit was set, none of the line's 50 frames ran.
        Assert.Equal(0, Ride.frames);
    }
}
