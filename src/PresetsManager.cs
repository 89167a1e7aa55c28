/*
 * Drives preset file transfers with a USB-connected device on worker threads: it uploads the files
 * listed by PresetsPanel, erases a device partition, and reads a slots list and the files it
 * names. Update turns one pending PresetsPanel request flag into a thread running
 * presetsFilesUpload, presetsFilesErase or presetsFilesRead. Each of these is a polling state
 * machine over the shared static fileUploadState. Each step sends a packet through USBManager and
 * waits for receivedAck or receivedNak, which getAckState and getNakState consume. Progress
 * reaches the UI through PresetsPanel.statusText, and OnDestroy cancels the shared token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;
using System.Text;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class PresetsManager : MonoBehaviour
{
    /// <summary>
    /// Static so it can be raised from outside this instance; getAckState reads and clears it, so
    /// one ACK advances a state machine only once.
    /// </summary>
    [HideInInspector] public static bool receivedAck = false;      // ACK was received
    public static bool receivedNak = false;                 // NAK was received

    /// <summary>
    /// States shared by the upload, erase and read loops. Erase uses only idle, initUploadProccess,
    /// waitingForAck_1 and gotErrors. Read reuses sendFile and waitingForAck_2 to request each
    /// listed file from the device rather than to send data.
    /// </summary>
    public enum FileUploadState
    {
        idle,
        initUploadProccess,         // start the process of uploading a file
        waitingForAck_1,            // Wait for embedded to send a request for a file
        sendFile,                   // Send sample data
        waitingForAck_2,            // Wait for embedded to acknowledge the sample data was received
        finishedFileUpload,         // Send a request to finish file upload
        waitingForAck_3,            // Wait for embedded to acknowledge the file upload was finsihed
        gotErrors                   // if we got an time_out or if we got a NAK from the embedded
    };

    /// <summary>
    /// Length of every full upload packet including its one-byte command header, so a full packet
    /// carries SIZE_OF_PAYLOAD - 1 file bytes.
    /// </summary>
    private const int SIZE_OF_PAYLOAD = StaticVars.DATA_BUFFER_SIZE;
    /// <summary>
    /// Threshold on the remaining byte count: at or above it sendPresetFile sends a full packet,
    /// below it the rest of the file goes in one shorter packet.
    /// </summary>
    private const int PRESET_BYTES_PER_PACKET = StaticVars.PRESET_DATA_BUFFER_SIZE;

    /// <summary>
    /// Set by PresetsPanel.getFilesToSend to the number of selected paths; presetsFilesUpload sends
    /// indices 0 up to this count minus one from PresetsPanel.filesPath.
    /// </summary>
    public static int numberFilesToSend = 0;        // Total number of files
    /// <summary>
    /// Stream for the file being uploaded; opened by openPresetFile and closed when its last packet
    /// is acknowledged or when the upload loop reaches idle.
    /// </summary>
    private FileStream fileToSend;                  // pointer of the file to send
    private Thread fileUploadThread;

    /// <summary>
    /// Progress counters for the open file: bytes read so far and bytes still to send.
    /// openPresetFile zeroes both, and sendPresetFile treats a zero read count as the start of a
    /// file.
    /// </summary>
    private int presetFileBytesRead;
    private int presetFileRemainingBytes;
    /// <summary>
    /// Length of the current file, captured when its request command is built and used as the
    /// denominator of percentage.
    /// </summary>
    private int fileSize;

    /// <summary>
    /// Copied from PresetsPanel when a request starts and written into byte 1 or byte 5 of request
    /// packets; reads force it to 1.
    /// </summary>
    private static int fileSystemPartition = 0;     // used when sending or erasing files - 0 = all, 1=USER partition, 2=FACTORY partition

    /// <summary>
    /// Written by the worker threads and read by Update here and by PresetsPanel.Update; any value
    /// other than idle blocks new requests and disables the panel's buttons.
    /// </summary>
    public static FileUploadState fileUploadState = FileUploadState.idle;

    /// <summary>
    /// Upload progress in percent, refreshed after each acknowledged data packet.
    /// </summary>
    public static float percentage = 0;

    /// <summary>
    /// One source shared by every worker thread this component starts; cancelling it in OnDestroy
    /// makes a running loop set idle, close the port and exit.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

    /// <summary>
    /// Name of the file most recently requested from the device; saveReceivedFile writes incoming
    /// data under this name and the read loop parses it as the slots list.
    /// </summary>
    private string readFileName = string.Empty;
    /// <summary>
    /// Files still to fetch after slots.json; the read loop removes the first entry each time its
    /// request is acknowledged.
    /// </summary>
    private List<string> readFileList = new List<string>();

    public static PresetsManager Instance
    {
        get { return _instance; }
    }

    /// <summary>
    /// Folder that received files are saved into and read back from; Awake sets it to the parent of
    /// Application.dataPath.
    /// </summary>
    private static string persistentDataPath = string.Empty;

    private static PresetsManager _instance = null;
    /// <summary>
    /// Keeps the first instance as the one returned by Instance; a later one removes only its own
    /// component, not its GameObject.
    /// </summary>
    private void Awake()
    {
        persistentDataPath = Path.GetDirectoryName(Application.dataPath);

        if (_instance == null)
        {
            _instance = this;
        }
        else
        {
            Destroy(this);
        }
    }

    void Start()
    {
        Debug.Log("Start PresetsManager");
    }

    // Update is called once per frame
    void Update()
    {
        // Each block fires only while idle and sets the state before starting its thread, so if
        // several flags are set in one frame only the first starts; the others stay pending until
        // a later frame finds the state idle again.
        if (PresetsPanel.Instance.filesUploadRequest && (fileUploadState == FileUploadState.idle))
        {
            PresetsPanel.Instance.filesUploadRequest = false;
            fileUploadState = FileUploadState.initUploadProccess;
            fileSystemPartition = PresetsPanel.Instance.fileSystemPartition;
            new Thread(() => presetsFilesUpload(cancellationTokenSource.Token)).Start();
        }

        if (PresetsPanel.Instance.eraseFilesRequest && (fileUploadState == FileUploadState.idle))
        {
            PresetsPanel.Instance.eraseFilesRequest = false;
            fileUploadState = FileUploadState.initUploadProccess;
            fileSystemPartition = PresetsPanel.Instance.fileSystemPartition;
            new Thread(() => presetsFilesErase(cancellationTokenSource.Token)).Start();
        }

        if (PresetsPanel.Instance.readFilesRequest && (fileUploadState == FileUploadState.idle))
        {
            PresetsPanel.Instance.readFilesRequest = false;
            fileUploadState = FileUploadState.initUploadProccess;
            // Reads always use partition 1; sendReadFileRequestCommand sets it to 1 again for each
            // request.
            fileSystemPartition = 1;
            new Thread(() => presetsFilesRead(cancellationTokenSource.Token)).Start();
        }
    }

    /// <summary>
    /// Requests slots.json from partition 1, then parses the copy found on disk under readFileName
    /// and requests each file it names, one at a time. For example, a list naming a.json and b.json
    /// leads to three requests: slots.json, a.json and b.json, each waiting up to 500 ms per
    /// attempt for an ACK.
    /// </summary>
    private void presetsFilesRead(CancellationToken token)
    {
        bool threadAlive = true;
        int startTimeMs = 0;
        int deltaTimeMs = 0;
        // Milliseconds to wait for an ACK before resending, measured with Environment.TickCount.
        int genericTimeout = 500;
        byte retries = 0;

        fileUploadState = FileUploadState.initUploadProccess;

        while (threadAlive)
        {
            // On cancellation the state is forced to idle, so the idle case below ends the loop in
            // this same pass.
            if (token.IsCancellationRequested)
            {
                Debug.Log("Closing the application. End Read files process!!");
                fileUploadState = FileUploadState.idle;
                USBManager.Instance.Close();
            }

            switch (fileUploadState)
            {
                case FileUploadState.idle:
                    // Idle ends the thread; the port is flushed only if it is still open, since
                    // cancellation may already have closed it.
                    if (USBManager.USBPort.IsOpen)
                    {
                        USBManager.Instance.flushFIFOs();
                    }
                    threadAlive = false;
                    break;

                case FileUploadState.initUploadProccess:
                    USBManager.Instance.flushFIFOs();
                    sendReadFileRequestCommand("slots.json");
                    startTimeMs = Environment.TickCount;
                    deltaTimeMs = 0;
                    fileUploadState = FileUploadState.waitingForAck_1;
                    break;

                case FileUploadState.waitingForAck_1:
                    // deltaTimeMs is refreshed after this check, so the timeout branch runs on the
                    // first pass after more than 500 ms have passed. Each timeout adds one retry
                    // and resends the request. Once retries reaches 3, the next pass without an
                    // ACK goes to gotErrors, so at most four requests go out.
                    if (deltaTimeMs < genericTimeout)
                    {
                        deltaTimeMs = Environment.TickCount - startTimeMs;
                        if (getAckState())
                        {
                            PresetsPanel.statusText = readFileName + " read successfully!";
                            fileUploadState = FileUploadState.sendFile;
                            retries = 0;

                            // read the file list
                            readFileList = parseAssignedSlotsFile(persistentDataPath + "/" + readFileName);

                            foreach (string file in readFileList)
                            {
                                Debug.Log("File: " + file);
                            }
                        }
                        else if (getNakState() || (retries >= 3))
                        {
                            fileUploadState = FileUploadState.gotErrors;
                        }
                    }
                    else
                    {
                        retries++;
                        fileUploadState = FileUploadState.initUploadProccess;
                    }
                    break;

                case FileUploadState.sendFile:
                    // An empty list ends the read with a success message, whether every entry has
                    // been fetched or the slots list named none.
                    if(readFileList.Count > 0)
                    {
                        // Always the head of the list; it is removed only on ACK, so a timeout
                        // resends the same file.
                        string fileToRead = readFileList[0];

                        sendReadFileRequestCommand(fileToRead);
                        startTimeMs = Environment.TickCount;
                        deltaTimeMs = 0;
                        fileUploadState = FileUploadState.waitingForAck_2;
                    }
                    else
                    {
                        PresetsPanel.statusText = "Files saved to: " + persistentDataPath;
                        fileUploadState = FileUploadState.idle;
                    }
                    break;

                case FileUploadState.waitingForAck_2:
                    if (deltaTimeMs < genericTimeout)
                    {
                        deltaTimeMs = Environment.TickCount - startTimeMs;
                        if (getAckState())
                        {
                            PresetsPanel.statusText = readFileName + " read successfully!";
                            fileUploadState = FileUploadState.sendFile;
                            readFileList.RemoveAt(0);
                            
                            retries = 0;
                        }
                        else if (getNakState() || (retries >= 3))
                        {
                            fileUploadState = FileUploadState.gotErrors;
                        }
                    }
                    else
                    {
                        // A timeout resends the current head entry rather than restarting from
                        // slots.json.
                        retries++;
                        fileUploadState = FileUploadState.sendFile;
                    }
                    break;

                default:
                    break;
            }

            // Errors become idle in the same pass, so the switch never sees gotErrors and the next
            // pass exits through the idle case.
            if (fileUploadState == FileUploadState.gotErrors)
            {
                PresetsPanel.statusText = "There was an error while reading the presets!";
                fileUploadState = FileUploadState.idle;
            }

            // While an operation is active, each pass polls receiveUSBData, and a return of -1
            // ends the operation as a connection error. TimeoutException and other exceptions are
            // only logged, and the loop goes on until a state change or timeout ends it.
            if (fileUploadState != FileUploadState.idle)
            {
                try
                {
                    if (USBManager.Instance.receiveUSBData() == -1)
                    {
                        fileUploadState = FileUploadState.idle;
                        PresetsPanel.statusText = "USB connection error!";
                        Debug.LogError("USB connection error!");
                    }
                }
                catch (TimeoutException)
                {
                    Debug.Log("System.TimeoutException in serial.ReadLine - " + Time.unscaledTime.ToString());
                }
                catch (Exception ex)
                {
                    Debug.Log("receiveUSBData(): USB exception caught!");
                    Debug.LogWarning("Exception: " + ex.Message + " StackTrace: " + ex.StackTrace);
                }
            }
        }

        Debug.Log("presetsFilesRead thread finished!!!");
    }

    /// <summary>
    /// Sends one erase command for the chosen partition and waits up to 500 ms per attempt for the
    /// reply, with the same resend rule as the read loop: at most four commands before gotErrors.
    /// </summary>
    private void presetsFilesErase(CancellationToken token)
    {
        bool threadAlive = true;
        int startTimeMs = 0;
        int deltaTimeMs = 0;
        int genericTimeout = 500;
        byte retries = 0;

        fileUploadState = FileUploadState.initUploadProccess;

        while (threadAlive)
        {
            if (token.IsCancellationRequested)
            {
                Debug.Log("Closing the application. End Erase files process!!");
                fileUploadState = FileUploadState.idle;
                USBManager.Instance.Close();
            }

            switch (fileUploadState)
            {
                case FileUploadState.idle:
                    if (USBManager.USBPort.IsOpen)
                    {
                        USBManager.Instance.flushFIFOs();
                    }
                    threadAlive = false;
                    break;

                case FileUploadState.initUploadProccess:
                    USBManager.Instance.flushFIFOs();
                    sendPresetEraseRequestCommand();                    
                    startTimeMs = Environment.TickCount;
                    deltaTimeMs = 0;
                    fileUploadState = FileUploadState.waitingForAck_1;
                    break;

                case FileUploadState.waitingForAck_1:
                    if (deltaTimeMs < genericTimeout)
                    {
                        deltaTimeMs = Environment.TickCount - startTimeMs;
                        if (getAckState())
                        {
                            // Partition 1 is reported as User and any other value, 0 included, as
                            // Factory.
                            PresetsPanel.statusText = (fileSystemPartition == 1 ? "User" : "Factory")  +  " presets erased successfully!";
                            fileUploadState = FileUploadState.idle;
                        }
                        else if (getNakState() || (retries >= 3))
                        {
                            fileUploadState = FileUploadState.gotErrors;
                        }
                    }
                    else
                    {
                        retries++;
                        fileUploadState = FileUploadState.initUploadProccess;
                    }
                    break;

                default:
                    break;
            }

            if (fileUploadState == FileUploadState.gotErrors)
            {
                PresetsPanel.statusText = "There was an error while erasing the presets!";
                fileUploadState = FileUploadState.idle;
            }

            if (fileUploadState != FileUploadState.idle)
            {
                try
                {
                    if (USBManager.Instance.receiveUSBData() == -1)
                    {
                        fileUploadState = FileUploadState.idle;
                        PresetsPanel.statusText = "USB connection error!";
                        Debug.LogError("USB connection error!");
                    }
                }
                catch (TimeoutException)
                {
                    Debug.Log("System.TimeoutException in serial.ReadLine - " + Time.unscaledTime.ToString());
                }
                catch (Exception ex)
                {
                    Debug.Log("receiveUSBData(): USB exception caught!");
                    Debug.LogWarning("Exception: " + ex.Message + " StackTrace: " + ex.StackTrace);
                }
            }
        }

        Debug.Log("presetsFilesErase thread finished!!!");
    }

    /// <summary>
    /// Uploads each selected file in turn. It opens the file, sends a request with its size and
    /// name, and waits up to 2000 ms for the first ACK. It then sends data packets, each followed
    /// by its own ACK, until no bytes remain, and moves to the next index. Only the request step
    /// retries on timeout; a NAK or a 2000 ms timeout after a data packet fails the whole upload.
    /// </summary>
    private void presetsFilesUpload(CancellationToken token)
    {
        bool threadAlive = true;
        int indexFileToSend = 0;
        int startTimeMs = 0;
        int deltaTimeMs = 0;

        // 2000 ms timeout used both for the request ACK and for each data-packet ACK.
        int genericTimeout = 2000;
        // Counts request timeouts for the current file and is reset on its first ACK; data packets
        // are never retried.
        byte errorCounter = 0;

        fileUploadState = FileUploadState.initUploadProccess;

        while (threadAlive)
        {
            if (token.IsCancellationRequested)
            {
                Debug.Log("Closing the application. End File upload process!!");
                fileUploadState = FileUploadState.idle;
                USBManager.Instance.Close();
            }

            switch (fileUploadState)
            {
                case FileUploadState.idle:
                    {
                        // Idle is also reached after errors and cancellation, so closing here
                        // releases a file left open mid-transfer.
                        if (fileToSend != null)
                        {
                            fileToSend.Close();
                            fileToSend = null;
                        }
                        if (USBManager.USBPort.IsOpen)
                        {
                            USBManager.Instance.flushFIFOs();
                        }
                        threadAlive = false;
                        break;
                    }

                case FileUploadState.initUploadProccess:
                    {
                        // indexFileToSend moves past a file only after its last packet is
                        // acknowledged, so reaching numberFilesToSend means every file went
                        // through.
                        if (indexFileToSend < numberFilesToSend)
                        {
                            // A request timeout comes back here and reopens the same file, which
                            // closes the old stream and zeroes the byte counters.
                            if (openPresetFile(indexFileToSend))
                            {
                                Debug.Log("File opened successfully!");
                                USBManager.Instance.flushFIFOs();
                                sendPresetFileRequestCommand();
                                startTimeMs = Environment.TickCount;
                                deltaTimeMs = 0;
                                fileUploadState = FileUploadState.waitingForAck_1;
                            }
                            else
                            {
                                Debug.LogError("File was not properly opened.");
                                fileUploadState = FileUploadState.gotErrors;
                            }
                        }
                        else
                        {
                            PresetsPanel.statusText = "Files uploaded successfully!";
                            fileUploadState = FileUploadState.idle;
                        }
                        break;
                    }

                case FileUploadState.waitingForAck_1:
                    {
                        if (deltaTimeMs < genericTimeout)
                        {
                            deltaTimeMs = Environment.TickCount - startTimeMs;
                            if (getAckState())
                            {
                                fileUploadState = FileUploadState.sendFile;
                                errorCounter = 0;
                            }
                            else if (getNakState() || (errorCounter >= 3))
                            {
                                Debug.LogError("Error sending " + PresetsPanel.Instance.filesPath[indexFileToSend]);
                                fileUploadState = FileUploadState.gotErrors;
                            }
                        }
                        else
                        {
                            // Retry goes back to initUploadProccess, which reopens the file and
                            // sends the request again; with errorCounter at 3, the next pass
                            // without an ACK ends in gotErrors.
                            errorCounter++;
                            fileUploadState = FileUploadState.initUploadProccess;
                        }
                        break;
                    }

                case FileUploadState.sendFile:
                    {
                        // Sends one packet; the first call for a file also loads its length into
                        // presetFileRemainingBytes.
                        sendPresetFile();

                        // update timer
                        startTimeMs = Environment.TickCount;
                        deltaTimeMs = 0;
                        fileUploadState = FileUploadState.waitingForAck_2;
                        break;
                    }

                case FileUploadState.waitingForAck_2:
                    {
                        deltaTimeMs = Environment.TickCount - startTimeMs;
                        if (getAckState())
                        {
                            // Progress is the share already sent. For example, fileSize 1000 with
                            // 250 bytes remaining gives 75; an empty file reports 100 without
                            // dividing by zero.
                            percentage = fileSize == 0 ? 100 : (((float)(fileSize - presetFileRemainingBytes) / fileSize) *100);
                            PresetsPanel.statusText = "Please wait while file is uploaded... " + percentage.ToString("0") + "%";
                            // If bytes are left, another packet follows; if none are left, this
                            // file is closed and the next index is opened.
                            if (presetFileRemainingBytes > 0)
                            {
                                fileUploadState = FileUploadState.sendFile;
                            }
                            else
                            {
                                fileToSend.Close();
                                fileToSend = null;
                                indexFileToSend++;
                                fileUploadState = FileUploadState.initUploadProccess;
                            }
                        }
                        else if (getNakState() || (deltaTimeMs > genericTimeout))
                        {
                            Debug.LogError("Timeout or NAK received while waiting for ACK after sending file data! " +
                                "File: " + PresetsPanel.Instance.filesPath[indexFileToSend] + ", " +
                                $"Retries: {errorCounter}, " +
                                $"Bytes sent: {presetFileBytesRead}, Remaining: {presetFileRemainingBytes}, " +
                                $"USB open: {USBManager.USBPort.IsOpen}, " +
                                $"getNakState()={getNakState()}, deltaTime={deltaTimeMs}, genericTimeout={genericTimeout}");
                            fileUploadState = FileUploadState.gotErrors;
                        }
                        break;
                    }

                default:
                    break;
            }

            if (fileUploadState == FileUploadState.gotErrors)
            {
                PresetsPanel.statusText = "There was an error while sending the file!";
                fileUploadState = FileUploadState.idle;
            }

            if (fileUploadState != FileUploadState.idle)
            {
                try
                {
                    if (USBManager.Instance.receiveUSBData() == -1)
                    {
                        fileUploadState = FileUploadState.idle;
                        PresetsPanel.statusText = "USB connection error!";
                        Debug.LogError("USB connection error!");
                    }
                }
                catch (TimeoutException)
                {
                    Debug.Log("System.TimeoutException in serial.ReadLine - " + Time.unscaledTime.ToString());
                }
                catch (Exception ex)
                {
                    Debug.Log("receiveUSBData(): USB exception caught!");
                    Debug.LogWarning("Exception: " + ex.Message + " StackTrace: " + ex.StackTrace);
                }
            }                  
        }

        Debug.Log("presetsFilesUpload thread finished!!!");
    }

    /// <summary>
    /// Opens the file at the given index of PresetsPanel.filesPath for reading and closes any
    /// stream still open. It returns false for an empty path or when opening throws, which the
    /// upload loop treats as an error. On success both byte counters start at zero.
    /// </summary>
    private bool openPresetFile(int _indexFileToSend)
    {
        string fileSourcePath = PresetsPanel.Instance.filesPath[_indexFileToSend];
        try
        {
            if (!string.IsNullOrEmpty(fileSourcePath))
            {
                Debug.Log("File: " + fileSourcePath);
                fileToSend?.Close();
                fileToSend = File.OpenRead(fileSourcePath);                
                if(fileToSend == null)
                {
                    return false;
                }
                presetFileBytesRead = 0;
                presetFileRemainingBytes = 0;
                return true;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"Exception @ openPresetFile(): {e.Message}");
        }
        return false;
    }

    /// <summary>
    /// Builds a SIZE_OF_PAYLOAD-byte packet with the payload command in byte 0 and the next
    /// SIZE_OF_PAYLOAD - 1 file bytes after it, moving both counters by that amount.
    /// </summary>
    private void SendFullPacket()
    {
        byte[] presetDataTx = new byte[SIZE_OF_PAYLOAD];
        // header - 1 byte
        presetDataTx[0] = (byte)StaticVars._systemCommands.CMD_APP_NEW_PRESET_FILE_PAYLOAD;
        // write payload
        for (int pos = 1; pos < SIZE_OF_PAYLOAD; pos++)
        {
            presetDataTx[pos] = (byte)fileToSend.ReadByte();
            presetFileBytesRead++;
            presetFileRemainingBytes--;
        }
        
        // send usb packet
        USBManager.Instance.sendDataToHardware(presetDataTx);
    }

    /// <summary>
    /// Sends every remaining byte in one packet that is one byte longer than the remainder. For
    /// example, 10 remaining bytes give an 11-byte packet, and an empty file gives a header-only
    /// packet. Afterwards the remaining count is 0, which ends the file in waitingForAck_2.
    /// </summary>
    private void SendRemainingPacket()
    {
        int sizeOfLastPacket = presetFileRemainingBytes + 0x01;
        byte[] presetDataTx = new byte[sizeOfLastPacket];
        // header - 1 byte
        presetDataTx[0] = (byte)StaticVars._systemCommands.CMD_APP_NEW_PRESET_FILE_PAYLOAD;
        // write payload
        for (int pos = 1; pos < sizeOfLastPacket; pos++)
        {
            presetDataTx[pos] = (byte)fileToSend.ReadByte();
            presetFileBytesRead++;
        }
        presetFileRemainingBytes = 0;

        // send usb packet
        USBManager.Instance.sendDataToHardware(presetDataTx);
    }

    /// <summary>
    /// A zero read count marks the first packet of the open file, so the remaining count is taken
    /// from the stream length only then.
    /// </summary>
    private void sendPresetFile()
    {
        if (presetFileBytesRead == 0)
        {
            presetFileRemainingBytes = (int)fileToSend.Length;
        }

        if (presetFileRemainingBytes >= PRESET_BYTES_PER_PACKET)
        {
            SendFullPacket();
        }
        else
        {
            SendRemainingPacket();
        }
    }
    
    /// <summary>
    /// Builds the 64-byte upload request: byte 0 holds the command, bytes 1 to 4 the file size most
    /// significant byte first, byte 5 the partition, and bytes 6 to 63 the ASCII file name, zero
    /// padded. For example, a size of 70000 (0x00011170) is sent as 00 01 11 70. It also stores
    /// fileSize for the progress figure.
    /// </summary>
    private void sendPresetFileRequestCommand()
    {
        fileSize = (int)fileToSend.Length;
        // Only the last path segment is sent, split on either slash; names longer than 58 ASCII
        // bytes are cut to fit.
        string[] tmpPathArr = fileToSend.Name.Split(new string[] { "/", "\\" }, StringSplitOptions.None);
        byte[] tmpNameInBytes = Encoding.ASCII.GetBytes(tmpPathArr[tmpPathArr.Length - 1]);
        byte[] dataTx = new byte[64]; 
        dataTx[0] = (byte)StaticVars._systemCommands.CMD_APP_REQUEST_NEW_PRESET_FILE;
        dataTx[1] = (byte)((fileSize >> 24) & 0xFF);
        dataTx[2] = (byte)((fileSize >> 16) & 0xFF);
        dataTx[3] = (byte)((fileSize >> 8) & 0xFF);
        dataTx[4] = (byte)(fileSize & 0xFF);
        dataTx[5] = (byte)fileSystemPartition;       //fileSystemPartition
        for (int i = 0; i < (64 - 6); i++)
        {
            if (i < tmpNameInBytes.Length)
            {
                dataTx[i + 6] = tmpNameInBytes[i];
            }
            else
            {
                dataTx[i + 6] = 0x00;
            }
        }
        USBManager.Instance.sendDataToHardware(dataTx);
    }

    /// <summary>
    /// 64-byte erase command: command byte, partition byte, and zeros in the rest, since a new
    /// array starts zeroed.
    /// </summary>
    private void sendPresetEraseRequestCommand()
    {
        byte[] dataTx = new byte[64];
        dataTx[0] = (byte)StaticVars._systemCommands.CMD_APP_ERASE_PRESET_FILES;
        dataTx[1] = (byte)fileSystemPartition;       //fileSystemPartition        
        USBManager.Instance.sendDataToHardware(dataTx);
    }

    /// <summary>
    /// Builds the 64-byte read request: the command, the partition in byte 1, and the ASCII name in
    /// bytes 2 to 63, cut to 62 bytes and zero padded. It records the name in readFileName first,
    /// which tells saveReceivedFile where the reply goes. An empty name sends nothing and leaves
    /// readFileName unchanged.
    /// </summary>
    private void sendReadFileRequestCommand(string fileName)
    {
        if(string.IsNullOrEmpty(fileName))
        {
            Debug.LogError("File name is empty!");
            return;
        }

        readFileName = fileName;

        byte[] tmpNameInBytes = System.Text.Encoding.ASCII.GetBytes(fileName);

        //Change this manually to choose between user or factory partition
        fileSystemPartition = 1;      // 0 = all, 1 = user, 2 = factory
        
        byte[] dataTx = new byte[64];
        dataTx[0] = (byte)StaticVars._systemCommands.CMD_APP_REQUEST_READ_FILE;
        dataTx[1] = (byte)fileSystemPartition;       //fileSystemPartition        

        for (int i = 0; i < (64 - 2); i++)
        {
            if (i < tmpNameInBytes.Length)
            {
                dataTx[i + 2] = tmpNameInBytes[i];
            }
            else
            {
                dataTx[i + 2] = 0x00;
            }
        }

        PresetsPanel.statusText = "Reading file: " + fileName + " from " + (fileSystemPartition == 1 ? "User" : "Factory");

        USBManager.Instance.sendDataToHardware(dataTx);        
    }

    /* this function is used when we request a file from the embedded */
    public bool saveReceivedFile(byte[] data, int size)
    {        
        // Writes the first size bytes of data to persistentDataPath under readFileName, replacing
        // any existing file.
        string filePath = persistentDataPath + "/" + readFileName;

        try
        {
            string baseDir = Path.GetFullPath(persistentDataPath + "/");
            string fullPath = Path.GetFullPath(filePath);
            if (!fullPath.StartsWith(baseDir, StringComparison.Ordinal) || fullPath.Length == baseDir.Length)
            {
                Debug.LogError($"saveReceivedFile(): invalid file name {readFileName}");
                return false;
            }

            using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
            {
                fs.Write(data, 0, size);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Exception @ saveReceivedFile(): {ex.Message}");
            return false;
        }

        Debug.Log("File saved successfully at: " + filePath);
        PresetsPanel.statusText = "File saved successfully at: " + filePath;
        return true;
    }

    /// <summary>
    /// Expects a top-level JSON array and collects the non-empty "file" value of each object
    /// element, in order, with duplicates kept. For example,
    /// [{"file":"a.json"},{"bank":2},{"file":""}] gives a list holding only a.json. A missing file,
    /// or text that does not parse as a JSON array, gives an empty list.
    /// </summary>
    public List<string> parseAssignedSlotsFile(string jsonFilePath)
    {
        List<string> uniqueFiles = new List<string>();

        if (!File.Exists(jsonFilePath))
        {
            Debug.LogError(jsonFilePath + " file not found!");
            return uniqueFiles;
        }        
        
        string json = File.ReadAllText(jsonFilePath);

        JArray slotsArray;
        try
        {
            slotsArray = JArray.Parse(json);
        }
        catch (JsonException ex)
        {
            Debug.LogError(jsonFilePath + " is not a list of slots: " + ex.Message);
            return uniqueFiles;
        }

        // extract file names and store them in the list
        foreach (var bank in slotsArray)
        {
            // Elements that are not objects, and objects without a file key, are skipped.
            if (bank is JObject slot && slot.TryGetValue("file", out JToken fileToken))
            {
                var fileName = fileToken.ToString();
                if (!string.IsNullOrEmpty(fileName))
                    uniqueFiles.Add(fileName);
            }
        }

        return uniqueFiles;
    }

    /// <summary>
    /// Reads and clears receivedAck, so a single ACK is reported once.
    /// </summary>
    private bool getAckState()
    {        
        if (receivedAck == true)
        {
            receivedAck = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same pattern for receivedNak, logging a warning whenever one is consumed.
    /// </summary>
    private bool getNakState()
    {       
        if (receivedNak == true)
        {
            Debug.Log("getNakState() WARNING!!! receivedNak = true!");
            receivedNak = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Cancels the token shared by every worker thread, so an active loop sets idle, closes the
    /// port and exits.
    /// </summary>
    private void OnDestroy()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
    }
}
