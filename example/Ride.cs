// The host's part of the game, as the Unity scene and player would do it: builds the scene with the
// scripts' fields wired, runs its frames at 50 a second, takes the player's input from standard input
// and prints the HUD after each line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandardAssets.CrossPlatformInput;

/// <summary>
/// Set when the game raises Application.quitting; Main then stops reading lines, and Play's frame
/// loop runs no further frame.
/// </summary>
public static class Ride
{
    public static bool quit;
    /// <summary>
    /// Frames run since Build, counted across every line. Hud turns it into game time (150 frames ×
    /// 0.02 s prints 3.00s), and Play's pacing derives each frame's deadline from it.
    /// </summary>
    public static int frames;
    /// <summary>
    /// Restarted by Build, so paced frames are measured against real time from the scene's start.
    /// </summary>
    static readonly Stopwatch clock = new Stopwatch();
    /// <summary>
    /// The axes that Play resets to 0 before each line and accepts as NAME=VALUE words.
    /// </summary>
    static readonly string[] axes = { "Vertical", "Horizontal", "Flip" };

    static Ride()
    {
        // Application.Quit raises this event, so a quit from inside the game ends the session here
        // as well.
        Application.quitting += () => quit = true;
        // Every new record starts a pool thread that sleeps 5 s before it copies its clip.
        ThreadPool.SetMinThreads(1000, 1000);
    }

    /// <summary>
    /// An object made with inScene false stays out of SceneManager.objects, so it is never framed
    /// and can serve as a prefab.
    /// </summary>
    static GameObject Make(string name, bool inScene = true)
    {
        var go = new GameObject(name);
        if (inScene)
        {
            SceneManager.objects.Add(go);
        }
        return go;
    }

    /// <summary>
    /// Each widget gets a GameObject of its own, named after it; Hud prints texts and buttons by
    /// those names.
    /// </summary>
    static T Widget<T>(string name) where T : Component, new()
    {
        return Make(name).AddComponent<T>();
    }

    /// <summary>
    /// Starts hidden. Until the game activates it, Play answers a click on it with a message
    /// instead of calling its action.
    /// </summary>
    static Button HiddenButton(string name)
    {
        var button = Widget<Button>(name);
        button.gameObject.SetActive(false);
        return button;
    }

    static GameObject FairyPrefab(string name)
    {
        // Kept out of the scene, so it never runs itself; Instantiate gives each copy new
        // Rigidbody and FairyPixel instances with the public fields copied.
        GameObject prefab = Make(name, false);
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<FairyPixel>();
        return prefab;
    }

    /// <summary>
    /// Both boxes go on the one track object, so both carry its "ground" tag and its position.
    /// </summary>
    static void Box(GameObject track, Vector3 center, Vector3 size)
    {
        var box = track.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    /// <summary>
    /// A new scene: a raised deck 12 m over a wide floor, the board standing on the deck, and the HUD.
    /// </summary>
    public static playerObserver Build()
    {
        // Clears the previous scene, counters and clock, so Build can be called again, as each
        // test does.
        SceneManager.objects.Clear();
        quit = false;
        frames = 0;
        clock.Restart();

        GameObject track = Make("track");
        track.tag = "ground";
        // The deck's top is at y = 12 (11.5 + 0.5) over x −400..400 and z −100..100; the floor's
        // top is at y = 0.
        Box(track, new Vector3(0, 11.5f, 0), new Vector3(800, 1, 200));
        Box(track, new Vector3(0, -0.5f, 0), new Vector3(5000, 1, 5000));
        track.AddComponent<TrackSpin>();

        GameObject board = Make("board");
        // Twenty metres inside the deck's +x end, standing on its top at y = 12.
        board.transform.position = new Vector3(380, 12, 0);
        var rb = board.AddComponent<Rigidbody>();
        // With the stub's Force mode, a push of F newtons changes the speed by F × 0.02 / 200 per
        // step.
        rb.mass = 200;
        rb.drag = 0.25f;
        rb.angularDrag = 2;
        var sbc = board.AddComponent<SlingBotController>();
        sbc.boardrb = rb;
        sbc.m_Animator = board.AddComponent<Animator>();

        var po = Make("HUD").AddComponent<playerObserver>();
        sbc.po = po;
        po.Velocity = Widget<Text>("Velocity");
        // The observer and the controller write to the same Text, which the HUD shows once, as
        // "Debug".
        po.debugText = sbc.debugText = Widget<Text>("Debug");
        po.playerScoreText = Widget<Text>("Score");
        po.speedRecordText = Widget<Text>("SpeedRecord");
        po.distanceRecordText = Widget<Text>("DistanceRecord");
        po.comboPointsRecordText = Widget<Text>("ComboRecord");
        po.replayButton = HiddenButton("replay");
        po.replaySpdRecordButton = HiddenButton("speed");
        po.replayDistRecordButton = HiddenButton("distance");
        po.replayComboRecordButton = HiddenButton("combo");
        po.replaySlider = Widget<Slider>("Slider");
        // Player and board are the same object.
        po.Player = po.board = board;
        po.prb = rb;
        po.sbc = sbc;
        po.fairyPrefab_gn = FairyPrefab("fairy_gn");
        po.fairyPrefab_rd = FairyPrefab("fairy_rd");
        return po;
    }

    /// <summary>
    /// One line of input: SECONDS [Vertical=V] [Horizontal=H] [Flip=F] [Jump] [r] [replay|speed|distance|combo|quit].
    /// </summary>
    public static void Play(playerObserver po, string line, bool paced)
    {
        // The first word is the number of seconds to run. A line without it runs no frame and
        // leaves the input as the previous line set it.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
        {
            Console.Error.WriteLine("not a number of seconds: " + line);
            return;
        }
        // Built for each line so that the actions are bound to this po's controller. Each word
        // maps to its button and to the method that a click calls.
        var clicks = new Dictionary<string, (Button button, Action click)>
        {
            ["replay"] = (po.replayButton, po.sbc.Replay),
            ["speed"] = (po.replaySpdRecordButton, po.sbc.ReplaySpeedRecord),
            ["distance"] = (po.replayDistRecordButton, po.sbc.ReplayDistanceRecord),
            ["combo"] = (po.replayComboRecordButton, po.sbc.ReplayComboRecord),
        };
        // Input holds only for its own line: an axis that is not named falls back to 0, and held
        // keys are released.
        foreach (string axis in axes)
        {
            CrossPlatformInputManager.SetAxis(axis, 0);
        }
        Input.heldKeys.Clear();
        foreach (string word in words.Skip(1))
        {
            string[] pair = word.Split('=');
            if (pair.Length == 2 && axes.Contains(pair[0]) && float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                CrossPlatformInputManager.SetAxis(pair[0], value);
            }
            else if (word == "Jump")
            {
                // The press lasts a single frame, because SceneManager.Frame clears presses at its
                // end.
                CrossPlatformInputManager.SetButtonDown("Jump");
            }
            else if (word == "r")
            {
                // Held for every frame of this line, unlike Jump.
                Input.heldKeys.Add("r");
            }
            else if (word == "quit")
            {
                po.EndGame();
            }
            else if (clicks.TryGetValue(word, out var button))
            {
                // Only a button that is showing can be clicked, so a word for a hidden button
                // changes nothing in the game.
                if (button.button.gameObject.activeSelf)
                {
                    button.click();
                }
                else
                {
                    Console.WriteLine("the " + word + " button is not showing");
                }
            }
            else
            {
                Console.Error.WriteLine("unknown word: " + word);
            }
        }
        // The end is counted from the running total: 1 s adds 50 frames, and 0.01 s or less rounds
        // to none. The loop also stops as soon as quit is set.
        for (int end = frames + (int)Math.Round(seconds / Time.deltaTime); frames < end && !quit; frames++)
        {
            SceneManager.Frame();
            // Frame n is due (n + 1) × 20 ms after Build. A late frame therefore shortens the
            // waits that follow instead of pushing every later frame back. Unpaced runs, as in the
            // tests, never sleep.
            long wait = (frames + 1) * 20 - clock.ElapsedMilliseconds;
            if (paced && wait > 0)
            {
                Thread.Sleep((int)wait);
            }
        }
    }

    public static string Hud(playerObserver po)
    {
        Text[] texts = { po.Velocity, po.debugText, po.playerScoreText, po.speedRecordText, po.distanceRecordText, po.comboPointsRecordText };
        Button[] buttons = { po.replayButton, po.replaySpdRecordButton, po.replayDistRecordButton, po.replayComboRecordButton };
        // Game time to two decimals, each text after its object's name, the names of the showing
        // buttons, the slider's value over its maximum, the board's position to one decimal, and
        // the number of scene objects that carry a FairyPixel.
        return string.Format(CultureInfo.InvariantCulture, "{0:F2}s | {1} | buttons: {2} | slider {3}/{4} | board {5} | fairies {6}",
            frames * Time.deltaTime,
            string.Join(" | ", texts.Select(t => t.gameObject.name + " " + t.text)),
            string.Join(" ", buttons.Where(b => b.gameObject.activeSelf).Select(b => b.gameObject.name)),
            po.replaySlider.value, po.replaySlider.maxValue, po.board.transform.position,
            SceneManager.objects.Count(o => o.GetComponent<FairyPixel>() != null));
    }

    static void Main()
    {
        playerObserver po = Build();
        string line;
        // Ends at the end of input or when the game quits. Each line's frames are paced to real
        // time before its HUD line prints.
        while (!quit && (line = Console.ReadLine()) != null)
        {
            Play(po, line, true);
            Console.WriteLine(Hud(po));
        }
    }
}
