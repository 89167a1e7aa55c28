/*
 * Lets the user pick JSON preset files or a folder of them, lists their names, and records upload,
 * erase and read requests as public flags. PresetsManager.Update picks up and clears these flags
 * together with a dropdown partition index. Update enables the controls only while USB is
 * connected and PresetsManager is idle. It also copies the static statusText, which the manager's
 * worker threads write, into the label every frame.
 */
using Crosstales.FB;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class PresetsPanel : MonoBehaviour
{
    public static PresetsPanel Instance
    {
        get { return _instance; }
    }

    public Button SelectFilesButton;
    public Button SelectFolderButton;
    public Button UploadButton;
    public Button EraseButton;
    public Button ReadButton;
    public Dropdown FileSystemDropdown;

    /// <summary>
    /// Paths from the last selection; PresetsManager opens them by index while uploading.
    /// </summary>
    public string[] filesPath;
    public bool filesUploadRequest;
    public bool eraseFilesRequest;
    public bool readFilesRequest;
    /// <summary>
    /// Dropdown index taken at click time and copied by PresetsManager when the request starts.
    /// </summary>
    public int fileSystemPartition;
    public Text statusTextComponent;
    public GameObject scrollViewContent;
    public GameObject sampleNameTemplate;

    private static PresetsPanel _instance = null;
    private string[] extensions = new string[] { "json" };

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
        SelectFilesButton.interactable = false;
        SelectFolderButton.interactable = false;
        UploadButton.interactable = false;
        FileSystemDropdown.interactable = false;
        EraseButton.interactable = false;
        ReadButton.interactable = false;
    }

    public void Initialize()
    {
        SelectFilesButton.onClick.AddListener(() => { selectFilesButtonCallback(); });
        SelectFolderButton.onClick.AddListener(() => { selectFolderButtonCallback(); });
        UploadButton.onClick.AddListener(() => { uploadButtonCallback(); });
        EraseButton.onClick.AddListener(() => { eraseButtonCallback(); });
        ReadButton.onClick.AddListener(() => { readButtonCallback(); });
    }

    void Start()
    {
        Initialize();
    }

    void Update()
    {
        // The upload button is left out here: getFilesToSend enables it once files are listed, and
        // InitUIElements turns it off while disconnected or busy.
        if (USBManager.Instance.isConnected() && (PresetsManager.fileUploadState == PresetsManager.FileUploadState.idle))
        {
            SelectFilesButton.interactable = true;
            SelectFolderButton.interactable = true;
            FileSystemDropdown.interactable = true;
            EraseButton.interactable = true;
            ReadButton.interactable = true;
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
        fileSystemPartition = FileSystemDropdown.value;
    }

    /// <summary>
    /// Rebuilds the list from filesPath, one item per path showing its last segment, and sets
    /// PresetsManager.numberFilesToSend to the path count. The upload button stays on only if at
    /// least one path was listed. Old items are destroyed at the end of the frame, as Unity defers
    /// Destroy.
    /// </summary>
    private void getFilesToSend()
    {
        foreach (Transform child in scrollViewContent.transform)
        {
            Destroy(child.gameObject);
        }

        PresetsManager.numberFilesToSend = 0;
        UploadButton.interactable = false;

        foreach (string file in filesPath)
        {
            Debug.Log("Selected files: " + file);

            string[] tmpPathArr = file.Split(new string[] { "/", "\\" }, StringSplitOptions.None);
            GameObject listItem = Instantiate(sampleNameTemplate);
            listItem.transform.SetParent(scrollViewContent.transform);
            (listItem.GetComponentInChildren(typeof(Text)) as Text).text = tmpPathArr[tmpPathArr.Length - 1];

            PresetsManager.numberFilesToSend++;
            UploadButton.interactable = true;
        }
    }

    public void selectFilesButtonCallback()
    {
        string path = string.IsNullOrEmpty(lastPath) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : lastPath;
        filesPath = FileBrowser.Instance.OpenFiles("Open files...", path, "", extensions);

        // The folder of the first chosen file becomes the starting folder of the next dialog.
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
            // Stores the parent of the chosen folder, so the next dialog opens one level above it.
            lastPath = Path.GetDirectoryName(folder);
        }

        filesPath = Crosstales.Common.Util.FileHelper.GetFiles(folder, false, extensions);
        Debug.Log("Selected folder: " + folder);

        getFilesToSend();
    }

    public void eraseButtonCallback()
    {
        eraseFilesRequest = true;
        fileSystemPartition = FileSystemDropdown.value;
    }

    public void readButtonCallback()
    {
        readFilesRequest = true;
        // The index is stored, but PresetsManager always reads from partition 1.
        fileSystemPartition = FileSystemDropdown.value;
    }
}
