// Voice lines: on each change of form, on the voice key, and what the audio device is given.
using System.Linq;
using System.Threading;
using HatKidAcolyte;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using Xunit;

public class VoiceTests
{
    public VoiceTests() => World.Reset();

    /// <summary>The silent lines differ in length: 960 stereo frames for the Snatcher, 320 + 80 i for Hat Kid's line i.</summary>
    static string Line(short[] samples) => samples.Length == 1920 ? "snatcher" : "hatkid_back_" + (samples.Length - 640) / 160;

    static string[] Lines(System.Action action) => World.Heard(action).Select(Line).ToArray();

    /// <summary>
    /// Change first waits, so the cooldown can pass, then shows or hides the second form and runs
    /// one frame, so the change is noticed.
    /// </summary>
    static string[] Change(CharacterBody body, bool shown, float wait = 0.1f) => Lines(() =>
    {
        Engine.Frame(wait);
        GameHost.ShowSecondForm(body, shown);
        Engine.Frame();
    });

    [Fact]
    public void ShowingTheSnatcherAndHidingHimPlayTheirLinesButNotOnTheFirstFrameOrWithinOneAndAHalfSeconds()
    {
        CharacterBody kid = World.Spawn();
        GameHost.ShowSecondForm(kid, true);
        // The form was shown before the first frame, and that frame plays nothing.
        Assert.Empty(Lines(() => Engine.Frame()));
        Assert.StartsWith("hatkid_back_", Assert.Single(Change(kid, false, 2f)));
        // Only 0.1 s passes, less than the 1.5 s cooldown, so this change stays silent.
        Assert.Empty(Change(kid, true));
        Assert.StartsWith("hatkid_back_", Assert.Single(Change(kid, false, 2f)));
        Assert.Equal("snatcher", Assert.Single(Change(kid, true, 2f)));

        HatKidController controller = World.Model(kid).GetComponent<HatKidController>();
        int[] rolls = Enumerable.Range(0, 60).Select(_ => controller.NextHatKidLine()).ToArray();
        // Across 60 rolls the same line never comes twice in a row, and all six lines appear.
        Assert.DoesNotContain(rolls.Zip(rolls.Skip(1)), p => p.First == p.Second);
        Assert.Equal(6, rolls.Distinct().Count());
    }

    [Fact]
    public void EachChangeOfFormIsLoggedWhileLogTransformationsIsOn()
    {
        CharacterBody kid = World.Spawn();
        Engine.Frame();
        // LogTransformations is off by default, so nothing about the Snatcher is logged.
        Assert.DoesNotContain(World.Logged(() => Change(kid, true, 2f)), l => l.Contains("Snatcher"));
        Settings.Entry<bool>("Debug", "LogTransformations").Value = true;
        Assert.Equal(new[] { "[Info   :HatKidAcolyte] The Snatcher turned back into Hat Kid" }, World.Logged(() => Change(kid, false)));
        Assert.Equal(new[] { "[Info   :HatKidAcolyte] Hat Kid turned into the Snatcher" }, World.Logged(() => Change(kid, true, 2f)));
    }

    static short[] Tone(CharacterBody body)
    {
        byte[] silent = HatKidController.snatcherVoice;
        // The voice is swapped for a two-sample stereo tone of 10001, so the samples heard show
        // the gain and pan. The finally block restores the silent voice.
        HatKidController.snatcherVoice = World.Wav(10001, 10001);
        try
        {
            return World.Heard(() => Change(body, true, 2f)).SingleOrDefault();
        }
        finally
        {
            HatKidController.snatcherVoice = silent;
        }
    }

    [Fact]
    public void TheLocalPlayersLinesAreFullAndCentredAndAnotherPlayersFadeAndPanToItsSide()
    {
        CharacterBody me = World.Spawn();
        CharacterBody near = World.Spawn(local: false, position: new Vector3(0f, 0f, 8f));
        CharacterBody right = World.Spawn(local: false, position: new Vector3(25f, 0f, 0f));
        CharacterBody left = World.Spawn(local: false, position: new Vector3(-25f, 0f, 0f));
        CharacterBody far = World.Spawn(local: false, position: new Vector3(0f, 0f, 41f));
        Engine.Frame();
        // For example, 10001 × 0.45, the default VoiceVolume, rounds to 4500 on both sides. The
        // near player at 8 m is within 10 m, so it is heard at full strength too.
        Assert.Equal(new short[] { 4500, 4500 }, Tone(me));
        Assert.Equal(new short[] { 4500, 4500 }, Tone(near));
        // Halfway from 10 m to the 40 m range: half volume, panned 0.35 to the right.
        Assert.Equal(new short[] { 1554, 2250 }, Tone(right));
        // The left player mirrors the right one, with the louder side swapped.
        Assert.Equal(new short[] { 2250, 1554 }, Tone(left));
        // At 41 m the player is beyond the 40 m HearingRange and nothing is played.
        Assert.Null(Tone(far));
    }

    [Fact]
    public void OutputIsScaledBySettingAndGameVolumesPannedAndClamped()
    {
        Settings.Entry<float>("Snatcher", "VoiceVolume").Value = 0.5f;
        RoR2.Console.instance.FindConVar("volume_master").SetString("50");
        RoR2.Console.instance.FindConVar("volume_sfx").SetString("80");
        // For example, 10001 × 0.5 × 0.5 × 0.8 = 2000.4, which gives 2000, with the sign kept.
        Assert.Equal(new short[] { 2000, -2000 }, World.Heard(() => Voice.Play(World.Wav(10001, -10001))).Single());
        Settings.Entry<float>("Snatcher", "VoiceVolume").Value = 5f;
        // A VoiceVolume of 5 is clamped to 1.
        Assert.Equal(1f, HatKidAcolytePlugin.VoiceVolume);
        RoR2.Console.instance.FindConVar("volume_master").SetString("100");
        RoR2.Console.instance.FindConVar("volume_sfx").SetString("100");
        short[][] heard = World.Heard(() =>
        {
            Voice.Play(World.Wav(20000, -20000), 3f);
            Voice.Play(World.Wav(1001, 1001), 1f, -1f);
            Voice.Play(World.Wav(1001, 1001), 1f, 0.5f);
            Voice.Play(World.Wav(1, new short[] { 1001, 1001 }), 1f, 1f);
        });
        // 20000 × 3 clamps to 32767 and −32768. A pan of −1 leaves the right side silent. A pan of
        // 0.5 keeps the right side at 1001 and lowers the left to 541.
        Assert.Equal(new[] { new short[] { 32767, -32768 }, new short[] { 1001, 0 }, new short[] { 541, 1001 }, new short[] { 500, 500 } }, heard);
        Settings.Entry<bool>("Snatcher", "PlayVoice").Value = false;
        // With PlayVoice off, nothing reaches the device.
        Assert.Empty(World.Heard(() => Voice.Play(World.Wav(1000, 1000))));
    }

    [Fact]
    public void AtMostEightLinesPlayAndFinishedLinesAreFreed()
    {
        for (int i = 0; i < 9; i++) Voice.Play(World.Wav(new short[16000]));
        // Nine lines are started but only eight play at once.
        Assert.Equal(8, World.Playing().Count);
        Voice.StopAll();
        Voice.Play(World.Wav(new short[80]));
        // The 80-sample line ends during the sleep, and the next frame frees it.
        Thread.Sleep(200);
        Engine.Frame();
        Assert.Empty(World.Playing());
    }

    [Fact]
    public void TheWavReaderWalksChunksPastPadBytesAndFallsBackWithoutADataChunk()
    {
        // An odd-sized chunk and its pad byte ahead of fmt, and a mono format.
        byte[] padded = World.Wav(1, new short[] { 301, -301 }, new byte[] { (byte)'L', (byte)'I', (byte)'S', (byte)'T', 3, 0, 0, 0, 1, 2, 3, 0 });
        // For example, 301 × 0.45 = 135.45 gives 135. The three-byte LIST chunk and its pad byte
        // are stepped over to reach fmt.
        Assert.Equal(new short[] { 135, -135 }, World.Heard(() => Voice.Play(padded)).Single());
        // Without a data chunk, everything from byte 44 is taken as the samples: here the end of
        // fmt, the renamed chunk's header, then the samples.
        byte[] noData = World.Wav(2, new short[] { 7001, 7001 }, padded[12..24]);
        noData[48] = (byte)'j';
        // The last two values are 7001 × 0.45, which gives 3150. The ones before them are header
        // bytes read as samples and scaled the same way.
        Assert.Equal(new short[] { 1, 7, 11222, 11226, 1, 0, 3150, 3150 }, World.Heard(() => Voice.Play(noData)).Single());
    }

    [Fact]
    public void TheVoiceKeyPlaysHatKidsChosenLineThroughTheServerOnceInOneAndAHalfSeconds()
    {
        CharacterBody kid = World.Spawn();
        Engine.Frame();
        // By default Press waits 2 s, past the 1.5 s cooldown, before pressing H.
        string[] Press(float wait = 2f) => Lines(() =>
        {
            Engine.Frame(wait);
            Engine.PressKey(KeyCode.H);
            Engine.Frame();
        });
        Assert.StartsWith("hatkid_back_", Assert.Single(Press()));
        // Half a second after the last line, the key plays nothing.
        Assert.Empty(Press(0.5f));

        PauseManager.isPaused = true;
        Assert.Empty(Press());
        PauseManager.isPaused = false;
        foreach (System.Type field in new[] { typeof(TMP_InputField), typeof(UnityEngine.UI.InputField) })
        {
            var focus = new GameObject("field");
            focus.AddComponent(field);
            EventSystem.current.SetSelectedGameObject(focus);
            // A selected TMP or uGUI input field takes the key, so no line plays.
            Assert.Empty(Press());
        }
        EventSystem.current.SetSelectedGameObject(null);
        Run.instance.enabled = false;
        // With the Run disabled, the key plays nothing. The next line finds the Run again through
        // FindObjectsOfType to re-enable it.
        Assert.Empty(Press());
        Object.FindObjectsOfType<Run>().Single().enabled = true;
        NetworkServer.active = false;
        // With NetworkServer inactive, no line is played.
        Assert.Empty(Press());
        NetworkServer.active = true;
        World.Spawn(hatKid: false);
        Assert.Empty(Press());
    }
}
