/*
 * Header bar with file, tools and help dropdowns. Awake reads the saved language code from
 * PlayerPrefs and falls back to EN. Start clears the tools and help menus and rebuilds the tools
 * list. Another class can set mustUpdateToolsMenu, and the tools menu is then rebuilt on the next
 * frame. OnDestroy removes the script-added value-changed listeners from all three dropdowns.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.IO;
using Crosstales.FB;
using Crosstales.Common.Util;

public class HeaderPanel : MonoBehaviour
{
    static string currentLang;
    public Dropdown SiteFileDropdown;
    public Dropdown ToolsDropdown;
    public Dropdown HelpDropdown;

    private string[] binaryPaths;
    private string[] dfuPaths;

    public Image bluetoothStatusImage;
    public Text HWConnectionStatusLabel;

    /// <summary>
    /// Of these static flags, only mustUpdateToolsMenu is read in this class.
    /// </summary>
    public static bool mustShowHardwareOfflineMessage = false;
    public static int newProductDropdownIndex = -1;
    public static bool mustShowFileNotLoadedWarning = false;
    public static bool mustUpdateToolsMenu = false;
     
    // Use this for initialization
    void Start()
    {
        InitPanel();
    }

    void Awake ()
    {
        // The language is read in Awake, so it is set before Start builds the menus.
        if (PlayerPrefs.HasKey("actual_lang"))
        {
            currentLang = PlayerPrefs.GetString("actual_lang");
        }
        else
        {
            currentLang = "EN";
        }
    }
    

    void Update()
    {
        // Polled each frame, so a rebuild requested from elsewhere runs on the main thread. The
        // flag is cleared only after the rebuild.
        if (mustUpdateToolsMenu)
        {
            updateToolsMenu();
            mustUpdateToolsMenu = false;
        }
    }

    //************************* INITIALIZATION METHODS *************************

    void InitPanel()
    {
        ToolsDropdown.ClearOptions();
        HelpDropdown.ClearOptions();
        loadProductNamesInDropdown();
        updateToolsMenu();
    }

    void loadProductNamesInDropdown()
    {

    }

//********************** CALLBACK FUNCTIONS ********************

    void changeNameBluetoothDevice()
    {
    }

    void validatePINFormOKButtonNewFile()
    {
    }
    
    public void OnValueChangeSiteFileDropdown(Dropdown dropdown)
    {
    }

    void autosaveSettingOKMessageBox()
    {
    }

    void showFWBinaryOpenDialog()
    {
    }

    void updateFirmwareYesMessageBox()
    {
        // Only checks that the first stored binary path can be opened for reading, then closes it.
        // A null array or an unreadable file is caught and logged.
        try
        {
            Debug.Log("showFWBinaryOpenDialog() >> path: " + binaryPaths[0]);

            // Ensure the file can be opened at least
            using (FileStream stream = new FileStream(binaryPaths[0], FileMode.Open, FileAccess.Read)) { }
        }
        catch (System.Exception exc)
        {
            Debug.LogError("Exception loading file: " + exc);
        }
    }

    public void updateToolsMenu()
    {
        // The options are replaced with a newly built list. Nothing is added to it here, so the
        // menu ends up empty.
        List<string> ToolsList = new List<string>();
        ToolsDropdown.ClearOptions();
        ToolsDropdown.AddOptions(ToolsList);
    }

    public void OnValueChangeHelpDropdown(Dropdown dropdown)
    {

    }

    private void OnDestroy()
    {
        // RemoveAllListeners drops only listeners added from script, not ones set in the
        // Inspector.
        SiteFileDropdown.onValueChanged.RemoveAllListeners();
        ToolsDropdown.onValueChanged.RemoveAllListeners();
        HelpDropdown.onValueChanged.RemoveAllListeners();
    }

    void resetDeviceSettings()
    {
    }

    void sendResetHWSettings(bool mustResetPIN)
    {       
    }
}
