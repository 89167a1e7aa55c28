/*
 * Firmware update panel with a load button and an update button. The load button picks a .bin
 * file. It stores the full path and the file name in FWBinaryManager, which uses them to open the
 * file and choose the target. The update button raises firmwareUpdateRequest, which
 * FWBinaryManager.Update polls to start the transfer. Each frame, Update enables loading only
 * while the device is connected and no update runs; otherwise it disables both buttons. It then
 * copies the static statusText into the label.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Crosstales.FB;

public class FWUpdaterPanel : MonoBehaviour
{
    private static FWUpdaterPanel _instance;

    public Button loadFileButton;
    public Button updateButton;
    public Text statusTextComponent;

    private string filePath;
    private string lastPath;

    /// <summary>
    /// FWBinaryManager.Update reads this flag and clears it when it starts an update.
    /// </summary>
    public bool firmwareUpdateRequest = false; // Variable used to trigger a FW update procces

    public MessageBox messageBoxPrefab;
    public static MessageBox messageBox;

    /// <summary>
    /// Static so the background update thread can write it. Only Update copies it into the Text
    /// component, because Unity UI objects are used from the main thread.
    /// </summary>
    public static string statusText = "";
    public static FWUpdaterPanel Instance
    {
        get { return _instance; }
    }

    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
        }
        else
        {
            Destroy(this);
        }
    }

    void InitUIElements()
    {
        loadFileButton.interactable = false;
        updateButton.interactable = false;
    }

    public void Initialize()
    {
        // Start calls this once. Each call adds another listener, so a second call would run each
        // callback twice.
        loadFileButton.onClick.AddListener(() => loadFileButtonCallback());
        updateButton.onClick.AddListener(() => updateButtonCallback());
    }

    // Use this for initialization
    void Start ()
    {
        Initialize();

    }
	
	// Update is called once per frame
	void Update ()
    {
		if (USBManager.Instance.isConnected() == true && FWBinaryManager.updateState == FWBinaryManager.UpdateState.idle){
            // The update button is not touched here. It keeps the state set by
            // loadFileButtonCallback until the else branch disables it.
            loadFileButton.interactable = true;
        }else{
            InitUIElements();
        }

        statusTextComponent.text = statusText;
    }

    //****************** CALLBACKS *******************
    void updateButtonCallback()
    {
        firmwareUpdateRequest = true;
    }

    public void loadFileButtonCallback()
    {
        // Open file browser window
        string initial_path = string.IsNullOrEmpty(lastPath) ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : lastPath;
        string[] allowedExtensions = { "bin" };
        filePath = FileBrowser.Instance.OpenSingleFile("Open firmware binary...", initial_path, "", allowedExtensions);   
        if (!string.IsNullOrEmpty(filePath))
        {
            lastPath = Path.GetDirectoryName(filePath);
        }

        /* if "X" buttton is pressed filePath would be null!*/
        if(filePath != null && filePath != "")
        {
            // Splits on both separators so the name is found with either style. For example,
            // C:\fw\abc.bin gives abc.bin.
            string[] words = filePath.Split(new string[] {"/", "\\"}, StringSplitOptions.None);
            FWBinaryManager.localFirmwareProduct = words[words.Length-1];

            try
            {
                statusText = filePath;

                // Ensure the file can be opened at least
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    FWBinaryManager.firmwarePath = filePath;
                }

                updateButton.interactable = true;
            }
            catch (Exception e)
            {
                Debug.LogError("Exception loading file: " + e);
            }
        }
     }
}
