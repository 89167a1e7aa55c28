/*
 * Runs sample uploads and sample erasure on background threads as polled state machines over the
 * USB link. Update on the main thread watches the request flags on SamplesPanel and starts a
 * worker thread only while the shared state is idle. Each worker loops: it advances the state
 * (send a command, wait for an ack, send the next data packet), then polls receiveUSBData. Ack and
 * nak arrive through static flags, and each flag is consumed once. Results reach the interface
 * through SamplesPanel.statusText and percentage. OnDestroy cancels the shared token, so a running
 * worker closes the USB link and exits.
 */
using UnityEngine;
using System;
using System.Threading;
using System.IO;
using System.Text;

public class SamplesManager : MonoBehaviour
{
    [HideInInspector]
    public static bool receivedAck;
    public static bool receivedNak;
    /// <summary>
    /// How many entries of SamplesPanel.Instance.filesPath the upload walks, starting at index 0;
    /// this class only reads it.
    /// </summary>
    public static int numberFilesToSend;
    private FileStream fileToSend;
    private Thread fileUploadThread;
    /// <summary>
    /// Shared between the main thread and the worker: the main thread only starts a worker while
    /// this is idle and takes it out of idle as it does, and the worker drives it and leaves it idle
    /// when it exits.
    /// </summary>
    public static FileUploadState fileUploadState = FileUploadState.idle;
    /// <summary>
    /// True when the current file name ends in .bin; it selects command bytes 103 and 104 instead
    /// of 27 and 28 for the request and data packets.
    /// </summary>
    private bool fileIsFactoryFs;
    /// <summary>
    /// Zero means no byte of the current file has been sent yet; openSampleFile resets it, and
    /// sendSampleFile uses it to load the file length.
    /// </summary>
    private int sampleFileBytesRead;
    /// <summary>
    /// Bytes of the current file still to send; each full packet takes 59 off.
    /// </summary>
    private int sampleFileRemainingBytes;
    /// <summary>
    /// Set by sendFileRequestCommand and used as the divisor of percentage.
    /// </summary>
    private int fileSize;
    /// <summary>
    /// One source for every worker; OnDestroy cancels and disposes it.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
    public static float percentage;

    /// <summary>
    /// The erase worker uses only idle, initUploadProccess, waitingForAck_1 and gotErrors; this
    /// class never enters finishedFileUpload or waitingForAck_3.
    /// </summary>
    public enum FileUploadState
    {
        idle,
        initUploadProccess,
        waitingForAck_1,
        sendFile,
        waitingForAck_2,
        finishedFileUpload,
        waitingForAck_3,
        /// <summary>
        /// gotErrors never outlives a loop pass: right after the switch, the worker sets the error
        /// text and turns the state into idle.
        /// </summary>
        gotErrors
    }

    static SamplesManager _instance;

    public static SamplesManager Instance
    {
        get {
            return _instance;
        }
    }

    void Awake()
    {
        // Keep the first instance, destroy any later one.
        if (_instance == null)
        {
            _instance = this;
        }
        else
        {
            // Destroy(this) removes only this component, not its GameObject.
            Destroy(this);
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        Debug.Log("Start SamplesManager");
    }

    // Update is called once per frame
    void Update()
    {
        // If both flags are set in the same frame, the upload runs first; the erase flag stays set
        // and is handled once the state is idle again.
        if(SamplesPanel.Instance.filesUploadRequest && fileUploadState == FileUploadState.idle)
        {
            // Clearing the flag first keeps a later frame from starting a second upload for the
            // same request.
            SamplesPanel.Instance.filesUploadRequest = false;
            fileUploadState = FileUploadState.initUploadProccess;
            new Thread(() => sampleFilesUpload(cancellationTokenSource.Token)).Start();
        }
        else if (SamplesPanel.Instance.eraseSamplesRequest && fileUploadState == FileUploadState.idle)
        {
            SamplesPanel.Instance.eraseSamplesRequest = false;
            fileUploadState = FileUploadState.initUploadProccess;
            new Thread(() => eraseSamples(cancellationTokenSource.Token)).Start();
        }

    }

    /// <summary>
    /// Sends the erase command and waits about 500 ms for an ack, resending after each timeout.
    /// Example: with no reply, the request goes out at roughly 0, 500, 1000 and 1500 ms. After the
    /// third timeout attempt is 3, so the first poll after the fourth send reports an error unless
    /// an ack is already waiting.
    /// </summary>
    private void eraseSamples(CancellationToken token)
    {
        bool threadAlive = true; 
        int startTimeMs = 0;
        int deltaTimeMs = 0;
        int timeout = 500;
        byte attempt = 0;

        fileUploadState = FileUploadState.initUploadProccess;

        while (threadAlive)
        {
            // Cancellation forces idle and closes the USB link, so the idle case ends the loop in
            // this same pass.
            if (token.IsCancellationRequested)
            {
                Debug.Log("Closing the application. End Samples erase process!!");

                fileUploadState = FileUploadState.idle;

                USBManager.Instance.Close();
            }
            switch (fileUploadState)
            {
                case FileUploadState.idle:
                    {
                        // The IsOpen check keeps the flush from running on a port that is not
                        // open.
                        if (USBManager.USBPort.IsOpen)
                        { 
                            USBManager.Instance.flushFIFOs(); 
                        }
                        threadAlive = false;

                        break;
                    }
                case FileUploadState.initUploadProccess:
                    {
                        Debug.Log("Erasing samples!");

                        USBManager.Instance.flushFIFOs();
                        sendEraseSamplesRequestCommand();
                        // startTimeMs holds the send time in TickCount milliseconds, and
                        // deltaTimeMs the elapsed time since then; deltaTimeMs is reset so the new
                        // wait starts from zero.
                        startTimeMs = Environment.TickCount;
                        deltaTimeMs = 0;
                        fileUploadState = FileUploadState.waitingForAck_1;
                        break;
                    }
                case FileUploadState.waitingForAck_1:
                    {
                        // deltaTimeMs is compared before it is refreshed, so a timeout is acted on
                        // one pass after it has elapsed.
                        if (deltaTimeMs < timeout)
                        {
                            deltaTimeMs = Environment.TickCount - startTimeMs;
                            if (getAckState())
                            {
                                SamplesPanel.statusText = "Samples erased successfully!";
                                fileUploadState = FileUploadState.idle;
                            }
                            else if (getNakState() || attempt >= 3)
                            {
                                // attempt only reaches 3 after three timeouts, so this ends the
                                // retries.
                                fileUploadState = FileUploadState.gotErrors;
                            }
                        }
                        else
                        {
                            // A timeout resends the erase request instead of failing at once.
                            attempt++;
                            fileUploadState = FileUploadState.initUploadProccess;
                        }
                        break;
                    }
                // Erasing never enters the data-packet states.
                case FileUploadState.sendFile:
                    {
                        break;
                    }
                case FileUploadState.waitingForAck_2:
                    {
                        break;
                    }
            }
            if (fileUploadState == FileUploadState.gotErrors)
            {
                SamplesPanel.statusText = "There was an error while erasing the samples!";
                fileUploadState = FileUploadState.idle;
            }
            // While work remains, received USB data is polled once per pass. A return of -1 ends
            // the worker with a connection error. A TimeoutException is only logged, and the loop
            // goes on.
            if(fileUploadState != FileUploadState.idle)
            {
                try
                {
                    if (USBManager.Instance.receiveUSBData() == -1)
                    {
                        fileUploadState = FileUploadState.idle;
                        SamplesPanel.statusText = "USB connection error!";
                        Debug.LogError("USB connection error!");
                    }
                }
                catch (System.TimeoutException)
                {
                    Debug.Log("System.TimeoutException in serial.ReadLine - " + Time.unscaledTime.ToString());
                }
                catch (System.Exception receivedException)
                {
                    Debug.Log("receiveUSBData(): USB exception caught!");
                    Debug.LogWarning("Exception: " + receivedException.Message +
                        " StackTrace: " + receivedException.StackTrace);
                }
            }
        }
        Debug.Log("eraseSamples thread finished!!!");
    }

    /// <summary>
    /// Uploads the files in SamplesPanel.filesPath one after another. For each file it sends a
    /// request packet with the size and name and waits for an ack, then sends data packets of up to
    /// 59 bytes, each waiting up to 1000 ms for its own ack. Only the request is retried; a nak or
    /// a missing ack on any data packet fails the whole batch.
    /// </summary>
    private void sampleFilesUpload(CancellationToken token)
    {
        bool threadAlive = true;
        int indexFileToSend = 0;
        int startTimeMs = 0;
        int deltaTimeMs = 0;
        int timeout = 1000;
        // attempt is reset when a request is acked, so request timeouts count for each file alone.
        byte attempt = 0;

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
                        // Closes a file left open when the loop ends early through an error,
                        // cancellation or a USB failure.
                        if(fileToSend != null)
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
                        // The index reaches numberFilesToSend only after every file has been
                        // acked; if numberFilesToSend is 0, success is reported without sending
                        // anything.
                        if (indexFileToSend < numberFilesToSend)
                        {
                            if (openSampleFile(indexFileToSend))
                            {
                                Debug.Log("File opened successfully!");

                                USBManager.Instance.flushFIFOs();
                                sendFileRequestCommand(fileIsFactoryFs);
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
                            SamplesPanel.statusText = "Files uploaded successfully!";
                            fileUploadState = FileUploadState.idle;
                        }
                        break;
                    }
                case FileUploadState.waitingForAck_1:
                    {
                        // Same retry rule as erasing, but with a 1000 ms wait; a timeout goes back
                        // to initUploadProccess, which opens the same index again and resends its
                        // request.
                        if (deltaTimeMs < timeout) 
                        {
                            deltaTimeMs = Environment.TickCount - startTimeMs;
                            if (getAckState())
                            {
                                fileUploadState = FileUploadState.sendFile;
                                attempt = 0;
                            }
                            else if (getNakState() || attempt >= 3)
                            {
                                fileUploadState = FileUploadState.gotErrors;
                            }
                        }
                        else 
                        {
                            attempt++;
                            fileUploadState = FileUploadState.initUploadProccess;
                        }
                        break;
                    }
                case FileUploadState.sendFile:
                    {
                        // Sends one packet and restarts the timer for its ack.
                        sendSampleFile();
                        startTimeMs = Environment.TickCount;
                        deltaTimeMs = 0;
                        fileUploadState = FileUploadState.waitingForAck_2;
                        break;
                    }
                case FileUploadState.waitingForAck_2:
                    {
                        // A data packet gets no retry: a nak, or more than 1000 ms without an ack,
                        // ends the batch.
                        deltaTimeMs = Environment.TickCount - startTimeMs;
                        
                        if (getAckState())
                        {
                            // Example: a 130-byte file has 71 bytes left after its first 59-byte
                            // packet, so (130-71)/130*100 is about 45.4 and the text shows 45%.
                            percentage = fileSize == 0 ? 100 : ((float)(fileSize - sampleFileRemainingBytes) / fileSize) * 100;
                            SamplesPanel.statusText = "Please wait while file is uploaded... " + percentage.ToString("0") + "%";

                            if (sampleFileRemainingBytes > 0)
                            {
                                fileUploadState = FileUploadState.sendFile;
                            }
                            else 
                            {
                                // The file is closed before the next index is opened.
                                fileToSend.Close();
                                fileToSend = null;
                                indexFileToSend++;
                                fileUploadState = FileUploadState.initUploadProccess;
                            }
                        }
                        else if (getNakState() || deltaTimeMs > timeout) 
                        {                            
                            fileUploadState = FileUploadState.gotErrors;
                            
                        }
                        break;
                    }
            }
            if(fileUploadState == FileUploadState.gotErrors)
            {
                SamplesPanel.statusText = "There was an error while sending the file!";
                fileUploadState = FileUploadState.idle;
            }
            if (fileUploadState != FileUploadState.idle)
            {
                try
                {
                    if (USBManager.Instance.receiveUSBData() == -1)
                    {
                        fileUploadState = FileUploadState.idle;
                        SamplesPanel.statusText = "USB connection error!";
                        Debug.LogError("USB connection error!");
                    }
                }
                catch (System.TimeoutException)
                {
                    Debug.Log("System.TimeoutException in serial.ReadLine - " + Time.unscaledTime.ToString());
                }
                catch (System.Exception receivedException)
                {
                    Debug.Log("receiveUSBData(): USB exception caught!");
                    Debug.LogWarning("Exception: " + receivedException.Message +
                        " StackTrace: " + receivedException.StackTrace);
                }
            }
        }
        Debug.Log("sampleFilesUpload thread finished!!!");
    }

    /// <summary>
    /// Opens the file at the given index and resets the per-file counters. Returns false on a null
    /// or empty path or on an exception while opening; the caller turns false into gotErrors.
    /// </summary>
    private bool openSampleFile(int _indexFileToSend)
    {
        string filePath = SamplesPanel.Instance.filesPath[_indexFileToSend]; 
        try
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                Debug.Log("File: " + filePath);
                // EndsWith with a single string argument is case-sensitive, so a name ending in
                // .BIN is not treated as a .bin file.
                fileIsFactoryFs = filePath.EndsWith(".bin");
                fileToSend?.Close();
                fileToSend = File.OpenRead(filePath);
                if (fileToSend == null)
                {
                    return false;
                }
                else
                {
                    sampleFileBytesRead = 0;
                    sampleFileRemainingBytes = 0;
                    return true;
                }
            }
        }
        catch (System.Exception receivedException)
        {
            Debug.LogError("Exception @ openSampleFile(): " + receivedException.Message);
        }
        return false;
    }

    /// <summary>
    /// Sends a 60-byte packet: the command byte (104 for .bin files, 28 otherwise) followed by the
    /// next 59 bytes of the file, and moves both counters by 59.
    /// </summary>
    private void SendFullPacket(bool isFactoryFs)
    {
        byte[] packetBuffer = new byte[StaticVars.DATA_BUFFER_SIZE];
        packetBuffer[0] = (byte)(isFactoryFs ? StaticVars._systemCommands.CMD_APP_FACTORY_FS_UPDATE_PAYLOAD : StaticVars._systemCommands.CMD_APP_NEW_FILE_PAYLOAD);

        for (int i = 1; i < StaticVars.DATA_BUFFER_SIZE; i++)
        {
            packetBuffer[i] = (byte)fileToSend.ReadByte();
            sampleFileBytesRead++;
            sampleFileRemainingBytes--;
        }

        USBManager.Instance.sendDataToHardware(packetBuffer);        
    }

    /// <summary>
    /// Sends the tail of the file as the command byte plus every remaining byte: 12 bytes left
    /// gives a 13-byte packet, and an empty file gives a packet holding only the command byte.
    /// </summary>
    private void SendRemainingPacket(bool isFactoryFs)
    {
        int packetSize = sampleFileRemainingBytes + 1;
        byte[] packetBuffer = new byte[packetSize];
        packetBuffer[0] = (byte)(isFactoryFs ? StaticVars._systemCommands.CMD_APP_FACTORY_FS_UPDATE_PAYLOAD : StaticVars._systemCommands.CMD_APP_NEW_FILE_PAYLOAD);

        for (int i = 1; i < packetSize; i++)
        {
            packetBuffer[i] = (byte)fileToSend.ReadByte();
            sampleFileBytesRead++;
        }

        sampleFileRemainingBytes = 0;
        USBManager.Instance.sendDataToHardware(packetBuffer);
    }

    /// <summary>
    /// With 59 or more bytes left, a full packet goes out; otherwise the final short one does. A
    /// 130-byte file is sent as 59, 59 and 12 data bytes; a 118-byte file is sent as two full
    /// packets and no short one.
    /// </summary>
    private void sendSampleFile()
    {
        if (sampleFileBytesRead == 0)
        {
            // Loaded only before the first packet, since sampleFileBytesRead stays zero until the
            // first byte has been read.
            sampleFileRemainingBytes = (int)fileToSend.Length;
        }
        if (sampleFileRemainingBytes >= StaticVars.SAMPLE_DATA_BUFFER_SIZE)
        {
            SendFullPacket(fileIsFactoryFs);
        }
        else
        {
            SendRemainingPacket(fileIsFactoryFs);
        }
    }
    /// <summary>
    /// Builds the 64-byte request: command byte 103 for .bin files or 27 otherwise, the file size
    /// big-endian in bytes 1 to 4, the name length in byte 5, and up to 58 name bytes from byte 6
    /// on, padded with zeros. Example: a size of 70000 (0x00011170) goes out as 00 01 11 70.
    /// </summary>
    private void sendFileRequestCommand(bool isFactoryFs)
    {
        fileSize = (int)fileToSend.Length;
        // Only text after the last '/' or '\' is kept.
        string[] fileName = fileToSend.Name.Split(new string[] { "/", "\\" }, StringSplitOptions.None);
        // Encoding.ASCII turns each non-ASCII character into '?'.
        byte[] fileNameBuffer = System.Text.Encoding.ASCII.GetBytes(fileName[fileName.Length - 1]);

        byte[] packetBuffer = new byte[64];
        packetBuffer[0] = (byte)(isFactoryFs ? StaticVars._systemCommands.CMD_APP_FACTORY_FS_UPDATE_REQUEST : StaticVars._systemCommands.CMD_APP_REQUEST_NEW_FILE);
        packetBuffer[1] = (byte)((fileSize >> 24) & 0xFF);
        packetBuffer[2] = (byte)((fileSize >> 16) & 0xFF);
        packetBuffer[3] = (byte)((fileSize >> 8) & 0xFF);
        packetBuffer[4] = (byte)(fileSize & 0xFF);
        packetBuffer[5] = (byte)(Math.Min(fileNameBuffer.Length, 58) & 0xFF); // Length of filename in the buffer                        

        for (int i = 0; i < 58; i++)
        {
            if (i < (fileNameBuffer.Length))
            {
                packetBuffer[i + 6] = fileNameBuffer[i];
            }
            else
            {
                packetBuffer[i + 6] = 0;
            }
        }
        USBManager.Instance.sendDataToHardware(packetBuffer);
    }

    private void sendEraseSamplesRequestCommand()
    {
        byte[] packetBuffer = new byte[64];
        // Only the command byte is set; the other 63 bytes stay zero.
        packetBuffer[0] = (byte)StaticVars._systemCommands.CMD_APP_DELETE_FS_FILES;
        USBManager.Instance.sendDataToHardware(packetBuffer);
    }

    private bool getAckState()
    {
        if (receivedAck)
        {
            receivedAck = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears the flag as getAckState does, and logs a warning each time a nak is consumed.
    /// </summary>
    private bool getNakState()
    {
        if (receivedNak)
        {
            Debug.Log("getNakState() WARNING!!! receivedNak = true!");
            receivedNak = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Cancelling makes a running worker close the USB link and leave its loop on its next pass.
    /// </summary>
    private void OnDestroy()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
    }
}
