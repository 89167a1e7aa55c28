/*
 * Runs once when the app opens. It caps the frame rate at 30, keeps the screen awake and leaves
 * full screen. It then stores a single space under each of three version keys in PlayerPrefs, but
 * only where a key is missing, and opens MainScene.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class AppLoader : MonoBehaviour
{
    void Start()
    {
        Application.targetFrameRate = 30;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Screen.fullScreen = false;
        if (!PlayerPrefs.HasKey("app_hash_commit_installed"))
        {
            // Only missing keys are seeded, so values kept from earlier runs survive; Save writes
            // each one to disk at once.
            PlayerPrefs.SetString("app_hash_commit_installed", " ");
            PlayerPrefs.Save();
        }
        if (!PlayerPrefs.HasKey("previous_FW_version"))
        {
            PlayerPrefs.SetString("previous_FW_version", " ");
            PlayerPrefs.Save();
        }
        if (!PlayerPrefs.HasKey("current_FW_version"))
        {
            PlayerPrefs.SetString("current_FW_version", " ");
            PlayerPrefs.Save();
        }

        Debug.Log("Application.dataPath: " + Application.dataPath);
        SceneManager.LoadScene("MainScene");
    }
}
