/*
 * Stand-in for the game's classes that the plug-in reads. It is not the game: the part of the
 * start screen that the plug-in looks into, laid out plainly, a customization that keeps the look
 * it is given, the gamepad hint and the language setting.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Builds, when a FejdStartup wakes, a fixed UI tree under it: a hidden new-character panel holding
/// a Done button with a gamepad hint and label, and an appearance box with hair text and three
/// sliders wired to a PlayerCustomizaton that only records the values it is handed. Localization
/// holds one language and raises its change event on every set, even to the same language.
/// </summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_newCharacterPanel;
    public Button m_csNewCharacterDone;

    void Awake()
    {
        instance = this;
        Transform canvas = Ui("Canvas", transform, 0f, 0f, 1920f, 1080f, typeof(Canvas)).transform;
        m_newCharacterPanel = Ui("NewCharacterPanel", canvas, 0f, 0f, 1920f, 1080f);
        m_newCharacterPanel.SetActive(false);
        Transform panel = m_newCharacterPanel.transform;

        GameObject done = Ui("Done", panel, 700f, -450f, 200f, 40f, typeof(Image), typeof(Button), typeof(UIGamePad));
        m_csNewCharacterDone = done.GetComponent<Button>();
        done.GetComponent<UIGamePad>().m_hint = Ui("Hint", done.transform, 90f, 0f, 20f, 20f);
        Ui("Text", done.transform, 0f, 0f, 200f, 40f, typeof(TMP_Text)).GetComponent<TMP_Text>().text = "Done";

        Transform box = Ui("Appearance", panel, -500f, 0f, 600f, 300f, typeof(Image)).transform;
        Transform hair = Ui("HairControls", box, 0f, 75f, 560f, 100f).transform;
        PlayerCustomizaton pc = m_newCharacterPanel.AddComponent<PlayerCustomizaton>();
        pc.m_selectedHair = Ui("SelectedHair", hair, 0f, 25f, 560f, 40f, typeof(TMP_Text)).GetComponent<TMP_Text>();
        pc.m_hairTone = NewSlider("HairTone", hair, -25f, pc.OnHairHueChange);
        pc.m_hairLevel = NewSlider("HairLevel", box, -25f, pc.OnHairHueChange);
        pc.m_skinHue = NewSlider("SkinHue", box, -100f, pc.OnSkinHueChange);
    }

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private static GameObject Ui(string name, Transform parent, float x, float y, float width, float height,
        params System.Type[] components)
    {
        GameObject ui = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        RectTransform rt = (RectTransform)ui.transform;
        rt.parent = parent;
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(width, height);
        return ui;
    }

    private static Slider NewSlider(string name, Transform parent, float y, UnityAction<float> handler)
    {
        Slider slider = Ui(name, parent, 0f, y, 560f, 20f, typeof(Slider)).GetComponent<Slider>();
        slider.onValueChanged.AddListener(handler);
        return slider;
    }
}

public class PlayerCustomizaton : MonoBehaviour
{
    public List<string> m_hairs = new List<string> { "Bald", "Short", "Long", "Braided", "Ponytail" };
    public List<string> m_beards = new List<string> { "None", "Short", "Long", "Braided" };
    public TMP_Text m_selectedHair;
    public Slider m_hairTone;
    public Slider m_hairLevel;
    public Slider m_skinHue;

    // The look the screen was given.
    public int Model;
    public int Hair;
    public int Beard;
    public float SkinHue;
    public float HairLevel;
    public float HairTone;

    public void SetPlayerModel(int index) => Model = index;
    public void SetHair(int index) => Hair = index;
    public void SetBeard(int index) => Beard = index;
    public int GetHairIndex() => Hair;
    public int GetBeardIndex() => Beard;
    public void OnSkinHueChange(float value) => SkinHue = value;

    // Both hair sliders report here, so it reads the two of them.
    public void OnHairHueChange(float value)
    {
        HairLevel = m_hairLevel.value;
        HairTone = m_hairTone.value;
    }
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class Localization
{
    public static Localization instance;
    public static event System.Action OnLanguageChange;

    private string _language;

    public Localization(string language)
    {
        _language = language;
        instance = this;
    }

    public string GetSelectedLanguage() => _language;

    public void SetLanguage(string language)
    {
        _language = language;
        OnLanguageChange?.Invoke();
    }
}
