/*
 * Holds the hardware link's shared state in static fields and a state enum, so any class can read
 * or change it without an instance. Update moves a few states forward, one step per frame.
 * processCmd sorts each reply message by its first byte and sets the ack or nak flag of the
 * firmware, sample or preset manager; it only sets flags and never waits. commMainTimeout grows
 * with frame time only while mustCheckCommTimeOut is set, and setCheckCommTimeout zeroes it
 * whenever the check is switched on or off.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Newtonsoft.Json.Linq;

public class CommManager : MonoBehaviour
{
    /// <summary>
    /// Sets the fixed number of slots in _queuedCmds; as a byte constant it can't go above 255.
    /// </summary>
    private const byte _cMaxNumQueuedCmds = 50; //this should be enough because the HW is reponsive
    public RectTransform BetaReleasePanel;
    static CommManager _instance = null;
    public static CommManager instance { get { return _instance; } }

    [HideInInspector] public static byte rxOneByte = 0;
    [HideInInspector] public static byte[] rxTwoBytes = new byte[2];
    [HideInInspector] public static bool hardwareWentOffline = false;
    [HideInInspector] public static bool wasLastCmdReceivedSuccessfully = false;
    [HideInInspector] public static float commMainTimeout = 0;
    [HideInInspector] public static float sendingCmdTimeout = 0;
    [HideInInspector] public static byte[] dataToResend;

    public static float waitingForHardwareReplyTimeout = 0;
    public static int siteFileLoadedProgress = -1; //-1 == undef.

    public static bool waitingForReplyFromHW = false;
    public static bool mustCheckCommTimeOut = false;
    public static bool mustReconnectHardware = true;
    public static bool firmwareUpgradeMode = false;
    public static bool BC127UpgradeMode = false;

    private static bool _oneByteIsInTheMailBox = false;
    /// <summary>
    /// Jagged array: each of the 50 slots can hold one whole command's bytes, and every slot starts
    /// out null.
    /// </summary>
    private static byte[][] _queuedCmds = new byte[_cMaxNumQueuedCmds][];
    public static bool ADSModeWasDisabled = true;


    /// <summary>
    /// Static, so every instance and every other class reads and writes the same state.
    /// </summary>
    [HideInInspector] public static States currentState = States.Idle;
    public enum States : int
    {
        Idle,
        WaitingForHWAlive,
        WaitingForPINValidation,
        WaitingForPresetsData,
        WaitingForAWSService,
        WaitingForChLinkAndBypasses,
        WaitingForEQType,
        StartChNameRetrieval,
        WaitingForChannelNaming,
        WaitingForMemoryNaming,
        SendSerialNumberToHardware,
        SendAppIsOnline,
        CheckCommTimeout //master can decide to disconnect the device or leave it be. This choice may be based on whether the last cmd was successfull or not
    };

    [HideInInspector] public static bool _runFirmwareAutoUpdate = false; //to initiate the fw update process automatically
    public static bool _showingFirmwareAutoUpdateBox = false;
    public static bool _FWversionWasCheck = false;

    [HideInInspector]
    public static class updateInProgress
    {
        public static float timeout = 0;
        public static bool showMessage = true;
    }

    void Awake()
    {
        // Keeps the first instance. On any later one, Destroy(this) removes only that component,
        // not its GameObject.
        if (_instance == null)
        {
            _instance = this;
        }
        else
        {
            Destroy(this);
        }
    }

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        // States with no work here wait until other code changes currentState. The others advance
        // one step per frame: SendSerialNumberToHardware reaches CheckCommTimeout after two
        // frames, by way of SendAppIsOnline.
        switch (currentState)
        {
            default:
                break;

            case States.WaitingForPINValidation:
                Debug.Log("States.WaitingForPINValidation");
                break;

            case States.WaitingForPresetsData:
                Debug.Log("States.WaitingForPresetsData");
                break;

            case States.WaitingForAWSService:
                Debug.Log("States.WaitingForAWSService");
                break;

            case States.WaitingForEQType:
                if (CommManager._oneByteIsInTheMailBox)
                {
                    // The flag is cleared before the state changes, so one set flag causes only
                    // one transition.
                    CommManager._oneByteIsInTheMailBox = false;
                    currentState = States.StartChNameRetrieval;
                }
                break;

            case States.StartChNameRetrieval:
                currentState = States.WaitingForChannelNaming;
                break;

            case States.SendSerialNumberToHardware:
                currentState = States.SendAppIsOnline;
                break;

            case States.SendAppIsOnline:
                currentState = States.CheckCommTimeout;
                break;

            case States.Idle:
                break;

            case States.WaitingForHWAlive:
                break;

            case States.WaitingForChLinkAndBypasses:
                break;

            case States.WaitingForChannelNaming:
                break;

            case States.WaitingForMemoryNaming:
                break;

            case States.CheckCommTimeout:
                break;

        }
    }

    public static void setCheckCommTimeout(bool checkComm)
    {
        // Zeroed whether the check is switched on or off, so a check that is switched on again
        // counts from zero, not from the old total.
        commMainTimeout = 0;
        mustCheckCommTimeOut = checkComm;
    }

    void checkConnectionTimeOut()
    {
        if (mustCheckCommTimeOut)
        {
            // Adds seconds of frame time; at the 30 fps cap set at startup, each frame adds about
            // 0.033.
            commMainTimeout += Time.deltaTime;
        }
    }


    public static void processCmd(int size, List<byte> data)
    {
        // Returning on a size of zero keeps data[0] from being read on an empty message.
        if (size <= 0)
        {
            return;
        }

        // The first byte is the command code. Only the free flash and read file replies read the
        // payload after it.
        switch ((StaticVars._systemCommands)data[0])
        {
            case StaticVars._systemCommands.CMD_MCU_RESPONSE_UPDATER_READY:
            case StaticVars._systemCommands.CMD_MCU_RESPONSE_RECEIVED_SUCCESS:
                {
                    FWBinaryManager.receivedAck = true;
                }
                break;

            case StaticVars._systemCommands.CMD_MCU_RESPONSE_FIRMWARE_UPDATE_ERROR:
                {
                    Debug.Log("CMD GC FIRMWARE UPDATE ERROR");
                    FWBinaryManager.receivedNak = true;
                }
                break;

            case StaticVars._systemCommands.CMD_MCU_RESPONSE_NEW_FILE_REQUEST_READY:
            case StaticVars._systemCommands.CMD_MCU_RESPONSE_NEW_FILE_PAYLOAD_SUCCESS:
            case StaticVars._systemCommands.CMD_MCU_RESPONSE_DELETE_FILES_SUCCESS:
            case StaticVars._systemCommands.CMD_ESP32_RESPONSE_FACTORY_FS_UPDATE_SUCCESS:
                {
                    SamplesManager.receivedAck = true;
                }
                break;

            case StaticVars._systemCommands.CMD_MCU_RESPONSE_NEW_FILE_ERROR:
            case StaticVars._systemCommands.CMD_MCU_RESPONSE_DELETE_FILES_ERROR:
            case StaticVars._systemCommands.CMD_ESP32_RESPONSE_FACTORY_FS_UPDATE_ERROR:
                {
                    Debug.Log("CMD_MCU_RESPONSE_NEW_FILE_ERROR");
                    SamplesManager.receivedNak = true;
                }
                break;

            case StaticVars._systemCommands.CMD_ESP32_RESPONSE_NEW_PRESET_FILE_REQUEST_READY:
            case StaticVars._systemCommands.CMD_ESP32_RESPONSE_NEW_PRESET_FILE_PAYLOAD_SUCCESS:
            case StaticVars._systemCommands.CMD_ESP32_RESPONSE_ERASE_PRESET_FILES_SUCCESS:
                {
                    PresetsManager.receivedAck = true;
                }
                break;

            case StaticVars._systemCommands.CMD_ESP32_RESPONSE_NEW_PRESET_FILE_ERROR:
            case StaticVars._systemCommands.CMD_ESP32_RESPONSE_ERASE_PRESET_FILES_ERROR:
                {
                    PresetsManager.receivedNak = true;
                }
                break;

            case StaticVars._systemCommands.CMD_MCU_RESPONSE_SAVE_NEW_FILE_SUCCESS:
                {
                    // Bytes 1 to 4 form a big-endian byte count: 00 01 00 00 gives 65536, which is
                    // logged as 64 kB.
                    int available = data[1] << 24 | data[2] << 16 | data[3] << 8 | data[4];
                    float available_kB = available / 1024f;
                    Debug.Log("FS memory: " + available_kB.ToString() + " kB");
                    SamplesManager.receivedAck = true;
                }
                break;

            case StaticVars._systemCommands.CMD_MCU_RESPONSE_RECEIVED_UNKNOWN_CMD:
                {
                    Debug.Log("CMD_MCU_RESPONSE_RECEIVED_UNKNOWN_CMD");
                    // An unknown-command reply doesn't say which transfer it belongs to, so the
                    // mode picks who gets the nak: the firmware alone during an upgrade, otherwise
                    // both samples and presets.
                    if (firmwareUpgradeMode)
                    {
                        FWBinaryManager.receivedNak = true;
                    }
                    else
                    {
                        SamplesManager.receivedNak = true;
                        PresetsManager.receivedNak = true;
                    }
                }
                break;

            case StaticVars._systemCommands.CMD_ESP32_RESPONSE_READ_FILE_SUCCESS:
                {
                    //size - 1 to exclude the cmd byte
                    byte[] tmpData = data.GetRange(1, size - 1).ToArray();

                    // The ack is set only when the file was saved; a file that could not be saved is a nak.
                    if (PresetsManager.Instance.saveReceivedFile(tmpData, tmpData.Length))
                    {
                        PresetsManager.receivedAck = true;
                    }
                    else
                    {
                        PresetsManager.receivedNak = true;
                    }
                }
                break;

            case StaticVars._systemCommands.CMD_ESP32_RESPONSE_READ_FILE_ERROR:
                {
                    Debug.Log("CMD_ESP32_RESPONSE_READ_FILE_ERROR");
                    PresetsManager.receivedNak = true;
                }
                break;

            default:
                {
                    // Other codes are only logged, and no manager flag changes.
                    Debug.LogWarning(String.Format("Received unexpected command ({0}). Message size: {1}", data[0], size));
                }
                break;
        }
    }

    private static void updateFirmwareYesMessageBox()
    {
    }

    private static void updateFirmwareOkMessageBox()
    {
        // Puts the state machine in the state where Update does nothing.
        currentState = States.CheckCommTimeout;
    }

    public static void sendDataToHardware(byte[] data, bool mustWaitForReply)
    {
        // The two-argument form is for commands that don't come from the queue.
        sendDataToHardware(data, mustWaitForReply, false);
    }

    public static void sendDataToHardware(byte[] data, bool mustWaitForReply, bool sendingQueuedCmd)
    {
    }

    public static void sendDataToHardware(byte[] data)
    {
    }

    public void closeHWConnection()
    {
    }

    public static bool didHardwareGoOffline()
    {
        // Reads and clears the flag, so each offline event reaches one caller only, and later
        // calls return false until the flag is set again.
        bool tmp = hardwareWentOffline;
        hardwareWentOffline = false;

        return tmp;
    }

    public static void sendResetHardwareCmd()
    {
    }

    void getFirmwareVersionFromMCU()
    {
    }
}
