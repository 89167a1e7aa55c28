/*
 * The player: does Unity's part with the scenes, on the engine stand-in. It builds the first scene
 * (AppLoader) and, when AppLoader loads it, MainScene from the fields that the scripts declare; it
 * runs the frames, prints each Text whose text changed, and takes typed commands:
 *   click <button>, select <dropdown> <index>, quit
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives the game scripts from the console. Main calls Start once, then loops forever: one Frame,
/// then every console line queued so far, each run through Command on the main thread. Commands
/// therefore always act between whole frames, never during one. Start registers BuildMainScene so
/// that a load of MainScene runs it; that build refills buttons and dropdowns, the tables Command
/// looks names up in. Frame keeps the last printed text of each Text in shown, so only changes
/// reach the console.
/// </summary>
public static class Player
{
    /// <summary>
    /// Keyed by the object name given to NewButton, such as "Samples/Upload", which is also the
    /// word a click command must use.
    /// </summary>
    public static readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();
    public static readonly Dictionary<string, Dropdown> dropdowns = new Dictionary<string, Dropdown>();
    /// <summary>
    /// A Text with no entry yet counts as having shown "".
    /// </summary>
    static readonly Dictionary<Text, string> shown = new Dictionary<Text, string>();

    public static void Main()
    {
        Start();
        BlockingCollection<string> commands = new BlockingCollection<string>();
        // Set once per command the main loop takes, and waited on once per line read, so the
        // reader never calls ReadLine while a command is still running.
        AutoResetEvent handled = new AutoResetEvent(false);
        // One line at a time, so that a File Browser dialog opened by a command reads the next one.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                commands.Add(line);
                handled.WaitOne();
            }
            // End of input queues quit, so closing stdin ends Main through Engine.Quit, as a typed
            // quit would.
            commands.Add("quit");
        }) { IsBackground = true }.Start();

        // The pace comes only from Engine.Frame, which sleeps only when
        // Application.targetFrameRate is above 0.
        while (true)
        {
            Frame();
            // TryTake does not block, so frames keep running with no input, and all lines already
            // queued run before the next frame.
            while (commands.TryTake(out string line))
            {
                bool goOn = Command(line);
                handled.Set();
                if (!goOn)
                {
                    return;
                }
            }
        }
    }

    public static void Start()
    {
        Engine.AddScene("MainScene", BuildMainScene);
        new GameObject("AppLoader").AddComponent<AppLoader>();
    }

    public static void Frame()
    {
        Engine.Frame();
        foreach (Text text in UnityEngine.Object.FindObjectsOfType<Text>())
        {
            shown.TryGetValue(text, out string before);
            // A new Text with empty text prints nothing; one holding "Idle" on the object
            // "USB/Status" prints "USB/Status: Idle", the object's name and not the component's.
            if (text.text != (before ?? ""))
            {
                Console.WriteLine(text.gameObject.name + ": " + text.text);
                shown[text] = text.text;
            }
        }
    }

    // False after quit.
    public static bool Command(string line)
    {
        // RemoveEmptyEntries makes extra spaces harmless and turns a blank line into no words,
        // which no branch below answers.
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // An unknown name fails TryGetValue and falls through to the help text, as a wrong word
        // count does.
        if (words.Length == 2 && words[0] == "click" && buttons.TryGetValue(words[1], out Button button))
        {
            if (!button.interactable)
            {
                Console.WriteLine(words[1] + " is not interactable");
                return true;
            }
            // Invoke does not test interactable itself, hence the test above.
            button.onClick.Invoke();
        }
        else if (words.Length == 3 && words[0] == "select" && dropdowns.TryGetValue(words[1], out Dropdown dropdown) && int.TryParse(words[2], out int index))
        {
            if (!dropdown.interactable)
            {
                Console.WriteLine(words[1] + " is not interactable");
                return true;
            }
            dropdown.value = index;
            // This prints what value holds after the setter, not the typed index.
            // ElementAtOrDefault leaves nothing after the colon when that value has no option,
            // instead of throwing.
            Console.WriteLine(words[1] + ": " + dropdown.options.ElementAtOrDefault(dropdown.value));
        }
        else if (words.Length == 1 && words[0] == "quit")
        {
            // Engine.Quit sends OnApplicationQuit and removes every object before Main returns.
            Engine.Quit();
            return false;
        }
        else if (words.Length > 0)
        {
            Console.WriteLine("Commands: click <button>, select <dropdown> <index>, quit");
            Console.WriteLine("Buttons: " + string.Join(", ", buttons.Keys));
            Console.WriteLine("Dropdowns: " + string.Join(", ", dropdowns.Keys));
        }
        return true;
    }

    static void BuildMainScene()
    {
        // A later MainScene load runs this again after Engine has removed all objects, so old
        // entries would still point at removed buttons.
        buttons.Clear();
        dropdowns.Clear();

        // Each field is set after AddComponent has already sent Awake, so the scripts' Awake sees
        // it unset; Start, sent in the next Frame, sees it set.
        Add<USBManager>("USBManager").statusTextComponent = Add<Text>("USB/Status");
        Add<CommManager>("CommManager");

        Add<FWBinaryManager>("FWBinaryManager").messageBoxPrefab = NewMessageBox();

        FWUpdaterPanel firmware = Add<FWUpdaterPanel>("FWUpdaterPanel");
        firmware.loadFileButton = NewButton("Firmware/LoadFile");
        firmware.updateButton = NewButton("Firmware/Update");
        firmware.statusTextComponent = Add<Text>("Firmware/Status");

        Add<SamplesManager>("SamplesManager");
        SamplesPanel samples = Add<SamplesPanel>("SamplesPanel");
        samples.selectFilesButton = NewButton("Samples/SelectFiles");
        samples.selectFolderButton = NewButton("Samples/SelectFolder");
        samples.uploadButton = NewButton("Samples/Upload");
        samples.eraseButton = NewButton("Samples/Erase");
        samples.statusTextComponent = Add<Text>("Samples/Status");
        samples.scrollViewContent = new GameObject("Samples/List");
        samples.sampleNameTemplate = NewListEntry("Samples/ListEntry");

        Add<PresetsManager>("PresetsManager");
        PresetsPanel presets = Add<PresetsPanel>("PresetsPanel");
        presets.SelectFilesButton = NewButton("Presets/SelectFiles");
        presets.SelectFolderButton = NewButton("Presets/SelectFolder");
        presets.UploadButton = NewButton("Presets/Upload");
        presets.EraseButton = NewButton("Presets/Erase");
        presets.ReadButton = NewButton("Presets/Read");
        // PresetsManager reads the partition as 0 all, 1 user, 2 factory.
        presets.FileSystemDropdown = NewDropdown("Presets/Partition");
        presets.FileSystemDropdown.AddOptions(new List<string> { "All", "User", "Factory" });
        presets.statusTextComponent = Add<Text>("Presets/Status");
        presets.scrollViewContent = new GameObject("Presets/List");
        presets.sampleNameTemplate = NewListEntry("Presets/ListEntry");

        HeaderPanel header = Add<HeaderPanel>("HeaderPanel");
        header.SiteFileDropdown = NewDropdown("Header/SiteFile");
        header.ToolsDropdown = NewDropdown("Header/Tools");
        header.HelpDropdown = NewDropdown("Header/Help");
        header.bluetoothStatusImage = Add<Image>("Header/BluetoothStatus");
        header.HWConnectionStatusLabel = Add<Text>("Header/ConnectionStatus");
    }

    // A prefab: inactive until MessageBox.Show.
    public static MessageBox NewMessageBox()
    {
        MessageBox box = Add<MessageBox>("MessageBox");
        box.messageToShow = Child<Text>(box, "MessageBox/Message");
        box.rightButton = Child<Button>(box, "MessageBox/Right");
        box.leftButton = Child<Button>(box, "MessageBox/Left");
        box.centerButton = Child<Button>(box, "MessageBox/Center");
        foreach (Button boxButton in new[] { box.rightButton, box.leftButton, box.centerButton })
        {
            // Each button gets a Text child named after it, such as "MessageBox/Right/Label".
            Child<Text>(boxButton, boxButton.gameObject.name + "/Label");
        }
        box.background = Child<Image>(box, "MessageBox/Background");
        // Deactivated last, after every Awake has run. While the box is inactive, Engine gives it
        // no Start, Update or coroutine steps.
        box.gameObject.SetActive(false);
        return box;
    }

    static T Add<T>(string name) where T : Component
    {
        return new GameObject(name).AddComponent<T>();
    }

    static T Child<T>(Component parent, string name) where T : Component
    {
        T child = Add<T>(name);
        // Only the transform is parented. That is the link Engine.Remove and Instantiate follow,
        // so the children go with the box when it is destroyed or copied.
        child.transform.SetParent(parent.transform);
        return child;
    }

    static Button NewButton(string name)
    {
        // The indexer replaces an entry with the same name instead of throwing as Add would.
        return buttons[name] = Add<Button>(name);
    }

    static Dropdown NewDropdown(string name)
    {
        return dropdowns[name] = Add<Dropdown>(name);
    }

    // A list entry's template: an object with a Text child.
    static GameObject NewListEntry(string name)
    {
        GameObject template = new GameObject(name);
        // The Text child takes the same name as its template object.
        Add<Text>(name).transform.SetParent(template.transform);
        return template;
    }
}
