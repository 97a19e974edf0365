/*
 * The start of the plug-in here. It plays the game's part: loads the plug-in as the mod loader
 * does, shows the start screen, runs the engine's frames and reads a player's actions from
 * standard input, one a line, printing one status line after each.
 */
using System.Globalization;
using System.Linq;
using RandomAppearance;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

GameObject manager = new GameObject("Manager");
RandomAppearancePlugin plugin = manager.AddComponent<RandomAppearancePlugin>();
new Localization("English");
new GameObject("FejdStartup", typeof(FejdStartup));
// The game has been running for a while by the time its start screen shows.
Engine.RunFrame(1f);

string line;
while ((line = System.Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 4);
    Button button = RandomButton();
    switch (words[0])
    {
        case "open":
            FejdStartup.instance?.m_newCharacterPanel.SetActive(true);
            break;
        case "click":
            // As the UI does: only a button that is there, shown and interactable takes a click.
            if (button != null && button.gameObject.activeInHierarchy && button.interactable)
                button.onClick.Invoke();
            break;
        case "set":
            plugin.Config[words[1], words[2]].SetSerializedValue(words.Length > 3 ? words[3] : "");
            break;
        case "lang":
            Localization.instance.SetLanguage(words[1]);
            break;
        case "wait":
            Engine.RunFrame(float.Parse(words[1], CultureInfo.InvariantCulture));
            break;
        case "leave":
            if (FejdStartup.instance != null)
                Object.Destroy(FejdStartup.instance.gameObject);
            break;
        case "enter":
            new GameObject("FejdStartup", typeof(FejdStartup));
            break;
        default:
            System.Console.WriteLine("unknown action: " + line);
            continue;
    }
    Engine.RunFrame(1f / 60f);
    System.Console.WriteLine(Status());
}
Object.Destroy(manager);

static Button RandomButton() => FejdStartup.instance?.m_newCharacterPanel.GetComponentsInChildren<Button>(true)
    .FirstOrDefault(b => b.name == "RandomAppearanceButton");

// The button as a player sees it, and the character's look.
static string Status()
{
    if (FejdStartup.instance == null)
        return "button none | no start screen";
    Button button = RandomButton();
    string shown = button == null ? "none" : "hidden";
    if (button != null && button.gameObject.activeInHierarchy)
        shown = "'" + button.gameObject.GetComponentInChildren<TMP_Text>(true).text + "' at " +
            (Vector2)button.transform.localPosition + " size " + ((RectTransform)button.transform).sizeDelta;
    PlayerCustomizaton pc = FejdStartup.instance.m_newCharacterPanel.GetComponent<PlayerCustomizaton>();
    return string.Format(CultureInfo.InvariantCulture,
        "button {0} | model {1}, hair {2}, beard {3}, skin {4:0.00}, hair level {5:0.00}, hair tone {6:0.00}",
        shown, pc.Model, pc.Hair, pc.Beard, pc.SkinHue, pc.HairLevel, pc.HairTone);
}
