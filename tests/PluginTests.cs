/*
 * Runs the plug-in through its host as the example does: the mod loader's AddComponent, the
 * game's start screen, the engine's frames and the button's onClick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RandomAppearance;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test and disposes it afterwards, so each test gets its own
/// log, settings folder and plug-in.
/// </summary>
public class PluginTests : IDisposable
{
    /// <summary>
    /// Set as the console's output in the constructor, so it collects every line the plug-in's
    /// ManualLogSource writes.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();
    /// <summary>
    /// A fresh folder per test keeps a settings file written by one test from being read by the
    /// next.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private GameObject _manager;
    private RandomAppearancePlugin _plugin;

    public PluginTests()
    {
        Console.SetOut(_log);
        // This must come before Start, because BaseUnityPlugin reads Paths.ConfigPath in its
        // constructor to place the settings file.
        Paths.ConfigPath = _folder;
        // Localization.instance is static, so this resets the language to English for each test.
        new Localization("English");
    }

    // Leaving the start screen lets the plug-in drop its references before it is destroyed.
    public void Dispose()
    {
        Leave();
        UnityEngine.Object.Destroy(_manager);
        // The folder exists by then because every test calls Start, and each Bind saves the file,
        // which creates the folder.
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The BaseUnityPlugin stub names the file after the plug-in's GUID plus ".cfg".
    /// </summary>
    private string SettingsPath => Path.Combine(_folder, "torverel.randomappearance.cfg");

    /// <summary>
    /// The settings text is written before the plug-in is created, since ConfigFile reads the file
    /// only in its constructor and Bind then takes those saved values over the defaults.
    /// </summary>
    private FejdStartup Start(string settings = null)
    {
        if (settings != null)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(SettingsPath, settings);
        }
        _manager = new GameObject("Manager");
        _plugin = _manager.AddComponent<RandomAppearancePlugin>();
        return Enter();
    }

    /// <summary>
    /// FejdStartup's Awake runs inside the GameObject constructor, so instance is set and the panel
    /// is built but hidden when this returns.
    /// </summary>
    private static FejdStartup Enter() => new GameObject("FejdStartup", typeof(FejdStartup)).GetComponent<FejdStartup>();

    private static void Leave()
    {
        if (FejdStartup.instance != null)
            UnityEngine.Object.Destroy(FejdStartup.instance.gameObject);
        // Destroy acts at once in the stub; the frame gives the remaining components one Update
        // with the screen gone and moves Time.unscaledTime on by a second.
        Engine.RunFrame(1f);
    }

    private static GameObject Open(FejdStartup screen)
    {
        // The button is built only on a frame after the panel shows, which is why Open runs a
        // frame (compare the Assert.Null before Open in the second test).
        screen.m_newCharacterPanel.SetActive(true);
        Engine.RunFrame(1f);
        return Button(screen);
    }

    /// <summary>
    /// Inactive objects are included, so a button that Enabled switched off is still found.
    /// </summary>
    private static GameObject Button(FejdStartup screen) => screen.m_newCharacterPanel
        .GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "RandomAppearanceButton")?.gameObject;

    /// <summary>
    /// This takes the same path as the example's "set" action: the value is converted, clamped,
    /// saved and raises SettingChanged; a key that was never bound gives a null entry and so a
    /// NullReferenceException.
    /// </summary>
    private void Set(string section, string key, string value) => _plugin.Config[section, key].SetSerializedValue(value);
    /// <summary>
    /// Invokes onClick directly, without the shown and interactable check that the example makes.
    /// </summary>
    private static void Click(GameObject button) => button.GetComponent<Button>().onClick.Invoke();
    private static Vector2 Position(GameObject button) => button.transform.localPosition;
    private static string Label(GameObject button) => button.GetComponentInChildren<TMP_Text>(true).text;
    private static PlayerCustomizaton Customization(FejdStartup screen) => screen.m_newCharacterPanel.GetComponent<PlayerCustomizaton>();

    [Fact]
    public void LoadBindsTheSixSettingsAndTakesThemFromTheFile()
    {
        FejdStartup screen = Start("[Button]\nOffsetX = 25\n");
        foreach (string line in new[] { "Enabled = true", "Label = ", "OffsetX = 25", "OffsetY = 0",
                     "MinSecondsBetweenClicks = 0.3", "RandomizeGender = false" })
            Assert.Contains(line, File.ReadAllText(SettingsPath));
        Assert.Contains("[Info   :RandomAppearance] RandomAppearance 1.0.0 loaded.", _log.ToString());
        // The file's OffsetX of 25 moves the button from the box's x of -500 to -475, so the saved
        // value won over the default.
        Assert.Equal(-475f, Position(Open(screen)).x);
    }

    [Fact]
    public void ShowingThePanelBuildsAButtonUnderTheAppearanceBox()
    {
        FejdStartup screen = Start();
        Engine.RunFrame(1f);
        Assert.Null(Button(screen));
        GameObject button = Open(screen);
        // The box is centred at (-500, 0) and is 300 tall, so its lower edge is at -150; -178 puts
        // the 40-tall button's centre 28 below that edge, which leaves 8 between the box and the
        // button's top.
        Assert.Equal(new Vector2(-500f, -178f), Position(button));
        Assert.Equal(new Vector2(600f, 40f), ((RectTransform)button.transform).sizeDelta);
        Assert.Equal("Random", Label(button));
        Assert.True(button.GetComponent<LayoutElement>().ignoreLayout);
        // The copy loses the gamepad hint and UIGamePad, while the next two checks show that Done
        // keeps both.
        Assert.Empty(button.GetComponentsInChildren<UIGamePad>(true));
        Assert.DoesNotContain(button.transform.Cast<Transform>(), t => t.name == "Hint");
        Assert.NotNull(screen.m_csNewCharacterDone.GetComponent<UIGamePad>());
        Assert.Contains(screen.m_csNewCharacterDone.transform.Cast<Transform>(), t => t.name == "Hint");
        Assert.Contains("button cloned from 'Done', appearance box 'FejdStartup > Canvas > NewCharacterPanel > Appearance'",
            _log.ToString());
    }

    [Fact]
    public void EnabledOffHidesTheButtonAndOnShowsTheSameOne()
    {
        FejdStartup screen = Start();
        GameObject button = Open(screen);
        Set("General", "Enabled", "false");
        Engine.RunFrame(1f);
        Assert.False(button.activeSelf);
        Set("General", "Enabled", "true");
        Engine.RunFrame(1f);
        Assert.True(button.activeSelf);
        // Same instance: switching Enabled hides and reshows the button rather than rebuilding it.
        Assert.Same(button, Button(screen));
    }

    [Fact]
    public void OffsetsMoveTheButtonAndLabelOrLanguageRelabelIt()
    {
        GameObject button = Open(Start());
        Set("Button", "OffsetX", "40");
        // -500 + 40 = -460, and below, y is -178 + 10 = -168.
        Assert.Equal(-460f, Position(button).x);
        Set("Button", "OffsetY", "10");
        Assert.Equal(new Vector2(-460f, -168f), Position(button));
        Localization.instance.SetLanguage("Portuguese_Brazilian");
        Assert.Equal("Aleatório", Label(button));
        Set("Button", "Label", "Roll");
        Assert.Equal("Roll", Label(button));
        Localization.instance.SetLanguage("English");
        // A custom label stays after a language change; only the empty default follows the
        // language.
        Assert.Equal("Roll", Label(button));
    }

    [Fact]
    public void AClickGivesANewLook()
    {
        FejdStartup screen = Start();
        GameObject button = Open(screen);
        PlayerCustomizaton pc = Customization(screen);
        Set("Randomizing", "RandomizeGender", "true");
        (pc.Model, pc.Hair, pc.Beard, pc.SkinHue, pc.HairLevel, pc.HairTone) = (-1, 2, 1, -1f, -1f, -1f);
        Click(button);
        Assert.InRange(pc.Model, 0, 1);
        Assert.NotEqual(2, pc.Hair);
        Assert.NotEqual(1, pc.Beard);
        Assert.Equal(pc.m_skinHue.value, pc.SkinHue);
        Assert.Equal(pc.m_hairLevel.value, pc.HairLevel);
        Assert.Equal(pc.m_hairTone.value, pc.HairTone);
    }

    [Fact]
    public void LeavingDropsTheButtonAndComingBackBuildsANewOne()
    {
        GameObject first = Open(Start());
        Leave();
        GameObject second = Open(Enter());
        Assert.NotNull(second);
        Assert.NotSame(first, second);
    }

    [Fact]
    public void AClickInsideTheIntervalChangesNothingAndZeroNeverBlocks()
    {
        FejdStartup screen = Start();
        GameObject button = Open(screen);
        PlayerCustomizaton pc = Customization(screen);
        Click(button);
        (int hair, float skin) = (pc.Hair, pc.SkinHue);
        // 0.1 s is inside the default 0.3 s interval shown in the first test, so the next click
        // must change nothing.
        Engine.RunFrame(0.1f);
        Click(button);
        Assert.Equal((hair, skin), (pc.Hair, pc.SkinHue));
        Set("Randomizing", "MinSecondsBetweenClicks", "0");
        // With a zero interval a click at the same moment goes through; Hair must change because a
        // new pick never repeats the current hair.
        Click(button);
        Assert.NotEqual(hair, pc.Hair);
    }

    [Fact]
    public void WithoutHairControlsItGoesAboveDoneAndAWideBoxGivesWayToTheirContainer()
    {
        FejdStartup screen = Start();
        // Without the selected-hair text the hair controls are not found, so the button falls
        // back.
        Customization(screen).m_selectedHair = null;
        // Done is centred at y -450 and is 40 tall; -402 keeps the same gap of 8 between the top
        // of Done and the bottom of the button.
        Assert.Equal(new Vector2(700f, -402f), Position(Open(screen)));
        Assert.Contains("NOT FOUND (fallback above Done)", _log.ToString());
        Leave();
        screen = Enter();
        ((RectTransform)Customization(screen).m_hairTone.transform.parent.parent).sizeDelta = new Vector2(1000f, 300f);
        GameObject button = Open(screen);
        // HairControls is centred at y 75 and is 100 tall, so its lower edge is at 25; -3 leaves
        // the same gap of 8 below it, and the width 560 is the container's.
        Assert.Equal(new Vector2(0f, -3f), Position(button));
        Assert.Equal(new Vector2(560f, 40f), ((RectTransform)button.transform).sizeDelta);
    }

    [Fact]
    public void WithNoButtonOnThePanelItLogsAnErrorAndSwitchesOffForGood()
    {
        FejdStartup screen = Start();
        UnityEngine.Object.Destroy(screen.m_csNewCharacterDone.gameObject);
        screen.m_csNewCharacterDone = null;
        Open(screen);
        // The extra frame checks that the error is logged only once, not on every frame.
        Engine.RunFrame(1f);
        Assert.Single(_log.ToString().Split('\n'), l => l.Contains("[Error  :RandomAppearance] No native button found"));
        Assert.Contains("Enabled = false", File.ReadAllText(SettingsPath));
    }

    [Fact]
    public void AClickWithNoCustomizationScreenWarns()
    {
        FejdStartup screen = Start();
        UnityEngine.Object.Destroy(Customization(screen));
        Click(Open(screen));
        Assert.Contains("[Warning:RandomAppearance] Random clicked, but the customization screen was not found.",
            _log.ToString());
    }

    [Fact]
    public void AClickCopesWithASingleHairAndASliderThatCannotMove()
    {
        FejdStartup screen = Start();
        PlayerCustomizaton pc = Customization(screen);
        (pc.m_hairs, pc.Hair, pc.SkinHue) = (new List<string> { "Bald" }, 3, -1f);
        pc.m_skinHue.maxValue = 0f;
        Click(Open(screen));
        Assert.Equal(0, pc.Hair);
        // The slider starts at 0 and cannot move from it, so its setter raises no change event;
        // SkinHue going from -1 to 0 shows the look is written even then, and Hair 3 falls back to
        // 0 with a single hair.
        Assert.Equal(0f, pc.SkinHue);
    }
}
