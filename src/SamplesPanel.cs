/*
 * Lets the user pick .wav or .bin sample files or a folder of them, lists their names, and raises
 * public upload and erase flags. It sets SamplesManager.numberFilesToSend to the number of listed
 * files. Controls are enabled only while USB is connected and SamplesManager.fileUploadState is
 * idle. The static statusText is copied into the label every frame.
 */
using Crosstales.FB;
using Crosstales.Common.Util;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class SamplesPanel : MonoBehaviour {

    public static SamplesPanel Instance
    {
        get { return _instance; }
    }

    public Button selectFilesButton;
    public Button uploadButton;
    public Button selectFolderButton;
    public Button eraseButton;

    /// <summary>
    /// Paths from the last selection, counted into SamplesManager.numberFilesToSend by
    /// getFilesToSend.
    /// </summary>
    public string[] filesPath;
    public bool filesUploadRequest;
    public bool eraseSamplesRequest;
    public Text statusTextComponent;
    public GameObject scrollViewContent;
    public GameObject sampleNameTemplate;

    private static SamplesPanel _instance = null;
    private string[] extensions = new string[] { "wav", "bin" };
    public static string statusText = "";
    
    private string lastPath = null;

    private void Awake()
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

    private void InitUIElements()
    {
        selectFilesButton.interactable = false;
        uploadButton.interactable = false;
        selectFolderButton.interactable = false;
        eraseButton.interactable = false;
    }

    public void Initialize()
    {
        selectFilesButton.onClick.AddListener(() => { selectFilesButtonCallback(); });
        uploadButton.onClick.AddListener(() => { uploadButtonCallback(); });
        selectFolderButton.onClick.AddListener(() => { selectFolderButtonCallback(); });
        eraseButton.onClick.AddListener(() => { eraseButtonCallback(); });
    }

    void Start()
    {
        Initialize();
    }

    void Update()
    {
        // The upload button is not switched on here; getFilesToSend enables it when at least one
        // file is listed, and InitUIElements turns it off while disconnected or busy.
        if (USBManager.Instance.isConnected() && (SamplesManager.fileUploadState == SamplesManager.FileUploadState.idle))
        {
            selectFilesButton.interactable = true;
            selectFolderButton.interactable = true;
            eraseButton.interactable = true;
        }
        else
        {
            InitUIElements();
        }

        statusTextComponent.text = statusText;
    }

    void uploadButtonCallback()
    {
        filesUploadRequest = true;
    }

    /// <summary>
    /// Clears the old list, then adds one item per path showing only its file name, so
    /// numberFilesToSend ends equal to the number of paths.
    /// </summary>
    private void getFilesToSend()
    {
        foreach (Transform child in scrollViewContent.transform)
        {
            Destroy(child.gameObject);
        }

        SamplesManager.numberFilesToSend = 0;
        uploadButton.interactable = false;

        foreach (string file in filesPath)
        {
            string[] tmpPathArr = file.Split(new string[] { "/", "\\" }, StringSplitOptions.None);
            GameObject listItem = Instantiate(sampleNameTemplate);
            listItem.transform.SetParent(scrollViewContent.transform);
            (listItem.GetComponentInChildren(typeof(Text)) as Text).text = tmpPathArr[tmpPathArr.Length - 1];

            SamplesManager.numberFilesToSend++;
            uploadButton.interactable = true;
        }
    }

    public void selectFilesButtonCallback()
    {
        string path = string.IsNullOrEmpty(lastPath) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : lastPath;
        filesPath = FileBrowser.Instance.OpenFiles("Open files...", path, "", extensions);

        // The first file's folder is remembered as the start of the next dialog.
        if (!string.IsNullOrEmpty(filesPath[0]))
        {
            lastPath = Path.GetDirectoryName(filesPath[0]);
        }

        getFilesToSend();
    }

    public void selectFolderButtonCallback()
    {
        string path = string.IsNullOrEmpty(lastPath) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : lastPath;
        string folder = FileBrowser.Instance.OpenSingleFolder("Open folder...", path);

        if (!string.IsNullOrEmpty(folder))
        {
            // Remembers the parent of the chosen folder, so the next dialog opens one level above
            // it.
            lastPath = Path.GetDirectoryName(folder);
        }

        filesPath = FileHelper.GetFiles(folder, false, extensions);
        Debug.Log("Selected folder: " + folder);
        
        getFilesToSend();
    }

    public void eraseButtonCallback()
    {
        // No partition is recorded with this request, unlike the preset panel.
        eraseSamplesRequest = true;
    }
}
