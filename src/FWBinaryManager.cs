/*
 * Runs a firmware upload to the connected USB device as a state machine on a background thread.
 * Each frame, Update checks the panel's request flag. When the machine is idle, it starts
 * FWUpdateOverUsbComm. That loop opens the chosen binary, picks the target from the file name and
 * sends a request carrying the file size. It then streams the file in chunks, waits for an ACK
 * after each one, and finally sends a reset command. Replies are seen through the static
 * receivedAck and receivedNak flags, which nothing in this class sets to true. The loop polls and
 * clears them while it pumps USBManager.receiveUSBData, and reports progress through
 * FWUpdaterPanel.statusText and the static percentage.
 */
using System.IO;
using System.Threading;
using UnityEngine;

public class FWBinaryManager : MonoBehaviour
{
    public MessageBox messageBoxPrefab;
    private MessageBox genericMessageBox;

    /// <summary>
    /// OnDestroy cancels this source. The worker thread then notices the request on its next pass
    /// and drops to idle, which closes the file and the port and ends its loop.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(); 

    /// <summary>
    /// Each waitingForAck state follows a step that sends a command. On ACK it moves forward; on
    /// NAK or timeout it moves to gotErrors, which the loop turns back into idle on the same pass.
    /// </summary>
    public enum UpdateState {
      idle = 0,
      initUpdateProccess,
      waitingForAck_1,
      sendBinary,
      waitingForAck_2,
      finishedFWUpdate,
      waitingForAck_3,
      gotErrors
    }

    [HideInInspector]
    public static string firmwarePath = "";
    /// <summary>
    /// This is only the file name part of the chosen path. Its prefix selects ESP32, MCU or
    /// satellite mode in setDeviceToUpdate.
    /// </summary>
    public static string localFirmwareProduct = "";

    [HideInInspector]
    public static bool receivedAck = false;
    public static bool receivedNak = false;

    /// <summary>
    /// Shared by the worker thread, the panel's Update and USBManager. USBManager forces it to idle
    /// on disconnect so the loop runs its cleanup and stops.
    /// </summary>
    public static UpdateState updateState = UpdateState.idle;

    /// <summary>
    /// setDeviceToUpdate sets at most one of these. When none is set, the three command pickers
    /// fall through to the satellite commands.
    /// </summary>
    public static bool firmwareMcuUpgradeMode = false;
    public static bool firmwareEsp32UpgradeMode = false;
    public static bool firmwareSatelliteUpgradeMode = false;

    /// <summary>
    /// Percentage of the file sent and acknowledged, from 0 to 100. It is recomputed after each
    /// chunk's ACK.
    /// </summary>
    public static float percentage = 0.0f;

    /// <summary>
    /// While this read counter is 0, sendFWBinary treats the next send as the first and loads the
    /// remaining count from the stream length.
    /// </summary>
    private int firmwareBinaryReadPtr;
    private int firmwareBinaryRemainingBytes;
    private int firmwareBinarySize;
    /// <summary>
    /// The reader stays open across retries of the init state, so the file keeps its position. Only
    /// the idle state closes it and sets it to null.
    /// </summary>
    private BinaryReader firmwareBinary;

    private static FWBinaryManager _instance = null;

    public static FWBinaryManager Instance
    {
        get { return _instance; }
    }

    /// <summary>
    /// The first instance becomes the singleton. Later ones destroy only this component, not their
    /// GameObject.
    /// </summary>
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

    private void Start()
    {
        genericMessageBox = Instantiate(messageBoxPrefab);
        // Passing false for worldPositionStays keeps the prefab's local layout under the root
        // canvas.
        genericMessageBox.gameObject.transform.SetParent(transform.root, false);
    }


    private void Update()
    {
        // Runs on the main thread. Clearing the request and leaving idle before starting the
        // thread stops a second thread from being launched on the next frame.
        if (FWUpdaterPanel.Instance.firmwareUpdateRequest && updateState == UpdateState.idle)
        {
            // Create a new thread
            FWUpdaterPanel.Instance.firmwareUpdateRequest = false;
            updateState = UpdateState.initUpdateProccess;
            new Thread(() => FWUpdateOverUsbComm(cancellationTokenSource.Token)).Start();
        }
    }

    /// <summary>
    /// Each loop pass handles one state and then reads the serial port, so ACK and NAK can change
    /// between passes. Timeouts compare Environment.TickCount differences with msTimeoutValue. For
    /// example, a chunk ACK that arrives 600 ms after sending exceeds 500 and fails the update.
    /// </summary>
    public static void FWUpdateOverUsbComm(CancellationToken token)
    {
        bool keepLooping = true;

        long startTimeMs = 0;
        long deltaTimeMs = 0;
        int msTimeoutValue = 500; // 500ms timeout while waiting for ACK
        // Counts resends of the request after ACK timeouts. After the third timeout, the next poll
        // in waitingForAck_1 that finds no ACK goes to gotErrors.
        byte nrOfReTries = 0;

        Debug.Log("Starting Firmware update...");
        updateState = UpdateState.initUpdateProccess;

        while(keepLooping){
            // Check if the thread needs to be canceled
            if (token.IsCancellationRequested)
            {
                // Forcing idle here makes the switch below run the idle cleanup and end the loop
                // on this same pass.
                Debug.Log("Closing the application. End FW update process!!");
                updateState = UpdateState.idle;
            }

            switch (updateState)
            {
                // Cleanup state, reached on success, error, cancellation or disconnect. Dropping
                // the reader makes the next update reopen the file. USBManager.Close also marks
                // the port disconnected, so the hardware poll reopens it later.
                case UpdateState.idle:
                    Debug.Log("Entered UpdateState.idle...");

                    percentage = 0.0f;

                    if (Instance.firmwareBinary != null)
                    {
                        Instance.firmwareBinary.Close();
                        Instance.firmwareBinary = null;
                    }

                    USBManager.Instance.Close();

                    keepLooping = false;

                break;
                // On retries, opening the file does nothing because the reader is already open.
                // The one-second sleep runs on every pass through this state, including retries
                // and failures.
                case UpdateState.initUpdateProccess:
                    Debug.Log("Entered initUpdateProccess...");
                    if(Instance.openFirmwareBinary() == true){
                        Debug.Log("UpdateState.initUpdateProccess: firmware file opened successfully!");

                        CommManager.firmwareUpgradeMode = true;
                        
                        // Discards bytes still queued on the port, so leftover input is not parsed
                        // while waiting for the reply to this request.
                        USBManager.Instance.flushFIFOs();

                        // An unrecognised file name prefix stops the update before any command is
                        // sent.
                        if(Instance.setDeviceToUpdate() != true)
                        {
                            FWUpdaterPanel.statusText = "File name does not correspond to Constellation!";
                            updateState = UpdateState.idle;
                            break;
                        }

                        Instance.sendRequestCommand();                

                        startTimeMs = System.Environment.TickCount;
                        deltaTimeMs = 0;

                        updateState = UpdateState.waitingForAck_1;
                    }else{
                        Debug.LogError("UpdateState.pingDevice: firmware file was not properly opened.");
                        updateState = UpdateState.gotErrors;
                    }
                    Thread.Sleep(1000);

                break;
                case UpdateState.waitingForAck_1:
                    // Serial port resume communication from here
                    if (deltaTimeMs < msTimeoutValue)
                    {
                        deltaTimeMs = System.Environment.TickCount - startTimeMs;

                        if (Instance.getAckState() == true) {
                            // We are connected => Start firmware update process!
                            updateState = UpdateState.sendBinary;
                        }
                        else if( (Instance.getNakState() == true) || (nrOfReTries >= 3) ){
                            // We didn't get an Acknowledge, report error and return
                            updateState = UpdateState.gotErrors;
                        }
                    } else
                    {
                        nrOfReTries++;
                        updateState = UpdateState.initUpdateProccess;
                    }
                    
                break;
                case UpdateState.sendBinary:
                    // Sends one chunk and restarts the timer. The next chunk goes out only after
                    // this one is acknowledged.
                    Instance.sendFWBinary();

                    startTimeMs = System.Environment.TickCount;
                    deltaTimeMs = 0;

                    updateState = UpdateState.waitingForAck_2;

                break;
                case UpdateState.waitingForAck_2:
                    deltaTimeMs = System.Environment.TickCount - startTimeMs;

                    if(Instance.getAckState() == true)
                    {
                        // The float cast avoids integer division. Example: a 10000-byte file with
                        // 3000 bytes left gives (10000-3000)/10000*100 = 70.
                        percentage = ((float)(Instance.firmwareBinarySize - Instance.firmwareBinaryRemainingBytes)/Instance.firmwareBinarySize)*100;
                        
                        FWUpdaterPanel.statusText = "Please wait while firmware is upgraded... " + percentage.ToString("0") + "%";

                        // The remaining count reaches 0 only after SendRemainingFWPacket, so the
                        // ACK for the last chunk leads to the reset step.
                        if(Instance.firmwareBinaryRemainingBytes > 0){
                            updateState = UpdateState.sendBinary;
                        }else{
                            updateState = UpdateState.finishedFWUpdate;
                        }
                    }else if( (Instance.getNakState() == true) || (deltaTimeMs > msTimeoutValue) )
                    {
                        // We didn't get an Acknowledge, report error and return
                        updateState = UpdateState.gotErrors;
                    }
                break;
                case UpdateState.finishedFWUpdate:
                    Debug.Log("Entered finishedFWUpdate...");

                    // The reset command is the last message sent. Its ACK is awaited with the same
                    // 500 ms limit as the chunks.
                    Instance.sendResetCmd();

                    // Start the timeout counter
                    startTimeMs = System.Environment.TickCount;
                    deltaTimeMs = 0;

                    updateState = UpdateState.waitingForAck_3;
                break;
                case UpdateState.waitingForAck_3:
                    deltaTimeMs = System.Environment.TickCount - startTimeMs;

                    // An ACK ends in success and idle. A NAK or 500 ms without a reply counts as
                    // an error.
                    if(Instance.getAckState() == true){
                        FWUpdaterPanel.statusText = "Firmware was updated successfully!";
                        updateState = UpdateState.idle;
                    }else if( (Instance.getNakState() == true) || (deltaTimeMs > msTimeoutValue) ){
                        // We didn't get an Acknowledge, report error and return
                        updateState = UpdateState.gotErrors;
                    }
                break;
            }
            // If FW update got errors, then Reset
            if(updateState == UpdateState.gotErrors){
                // The error is reported once and the state becomes idle, so the next pass runs the
                // idle cleanup.
                FWUpdaterPanel.statusText = "There was an error while upgrading the firmware binary!";
                updateState = UpdateState.idle;
            }

            // The port is read only while work remains, and this is the loop's only read of it. A
            // return of -1 means no open port, which ends the update.
            if (updateState != UpdateState.idle)
            {
                try
                {
                    if (USBManager.Instance.receiveUSBData() == -1)
                    {
                        updateState = UpdateState.idle;
                        FWUpdaterPanel.statusText = "USB connection error!";
                        Debug.LogError("USB connection error!");
                    }
                }
                catch (System.TimeoutException)
                {
                    // A read timeout is only logged and the loop carries on. Other exceptions are
                    // logged as warnings without changing the state.
                    Debug.Log("System.TimeoutException in serial.ReadLine - " + Time.unscaledTime);
                }
                catch (System.Exception exc)
                {
                    Debug.Log("receiveUSBData(): USB exception caught!");
                    Debug.LogWarning("Exception: " + exc.Message + " StackTrace: " + exc.StackTrace);
                }

            }

        }
        
        Debug.Log("Finished FW thread!");
    }

    /// <summary>
    /// Clears all three modes, then sets the first one whose prefix matches, checking ESP32, then
    /// MCU, then satellite. If nothing matches, it returns false with all modes cleared.
    /// </summary>
    bool setDeviceToUpdate(){
        firmwareMcuUpgradeMode = false;
        firmwareEsp32UpgradeMode = false;
        firmwareSatelliteUpgradeMode = false;

        if(localFirmwareProduct.StartsWith(StaticVars.ESP32_FILE_NAME))
        {
            Debug.Log("Set ESP32 update mode");
            firmwareEsp32UpgradeMode = true;
            return true;
        }else
        if(localFirmwareProduct.StartsWith(StaticVars.MCU_FILE_NAME))
        {
            Debug.Log("Set MCU update mode");
            firmwareMcuUpgradeMode = true;
            return true;
        }else
        if(localFirmwareProduct.StartsWith(StaticVars.SATELLITE_FILE_NAME))
        {
            Debug.Log("Set Satellite update mode");
            firmwareSatelliteUpgradeMode = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// This picker and the two below use the same order: ESP32 mode first, then MCU, otherwise
    /// satellite.
    /// </summary>
    byte getUpdatedRequestCommand(){
        if(firmwareEsp32UpgradeMode){
            return (byte)StaticVars._systemCommands.CMD_APP_CMD_REQUEST_UPDATE_ESP32;
        }else if(firmwareMcuUpgradeMode){
            return (byte)StaticVars._systemCommands.CMD_APP_REQUEST_UPDATE_MCU;
        }else{
            return (byte)StaticVars._systemCommands.CMD_APP_REQUEST_UPDATE_SATELLITE;
        }
    }

    byte getFirmwareCommandToUpdate(){
        if(firmwareEsp32UpgradeMode){
            return (byte)StaticVars._systemCommands.CMD_APP_ESP32_FIRMWARE_PAYLOAD;
        }else if(firmwareMcuUpgradeMode){
            return (byte)StaticVars._systemCommands.CMD_APP_MCU_FIRMWARE_PAYLOAD;
        }else{
            return (byte)StaticVars._systemCommands.CMD_APP_SATELLITE_FIRMWARE_PAYLOAD;
        }
    }

    byte getFinishedFWUpdateCommand(){
        if(firmwareEsp32UpgradeMode){
            return (byte)StaticVars._systemCommands.CMD_APP_ESP32_FIRMWARE_RESET;
        }else if(firmwareMcuUpgradeMode){
            return (byte)StaticVars._systemCommands.CMD_APP_MCU_FIRMWARE_RESET;
        }else{
            return (byte)StaticVars._systemCommands.CMD_APP_SATELLITE_FIRMWARE_RESET;
        }
    }

    /// <summary>
    /// Returns true at once if a reader is already open, which keeps the file position across
    /// retries. Otherwise it opens the path and zeroes both counters. An empty path or an exception
    /// returns false; the exception is logged first.
    /// </summary>
    bool openFirmwareBinary(){

        // If the firmware file was already read, then do not re-open and read the whole binary.
        if(firmwareBinary != null){
            Debug.Log("The binary file was previously opened and read.");
            return true;
        }

        try{
            
            if(!string.IsNullOrEmpty(firmwarePath)){
                Debug.Log("openFirmwareBinary() >> firmwarePath: " + firmwarePath);
                firmwareBinary = new BinaryReader(File.OpenRead(firmwarePath)); 
                if (firmwareBinary == null){ 
                    return false;
                } else {
                    firmwareBinaryReadPtr = 0;
                    firmwareBinaryRemainingBytes = 0;
                    return true; 
                }
            }

        }catch(System.Exception exc){
            Debug.LogError("Exception @ openFirmwareBinary(): " + exc.Message);
        }

        return false;
    }

    private void SendFullFWPacket(){
        // The packet is DATA_BUFFER_SIZE bytes. Byte 0 is the payload command for the current
        // target, and every later byte is read from the file, advancing the read counter and
        // lowering the remaining count.
        byte[] messageToUpdate = new byte[StaticVars.DATA_BUFFER_SIZE];
        messageToUpdate[0] = getFirmwareCommandToUpdate();
        for (int i = 1; i < StaticVars.DATA_BUFFER_SIZE; i++)
        {
            messageToUpdate[i] = firmwareBinary.ReadByte();
            firmwareBinaryReadPtr++;
            firmwareBinaryRemainingBytes--;
        }

        USBManager.Instance.sendDataToHardware(messageToUpdate);
    }

    private void SendRemainingFWPacket(){
        // Example: with 37 bytes left, the packet is 38 bytes, the command followed by those 37.
        // Setting the remaining count to 0 afterwards tells waitingForAck_2 to finish.
        int sizeMessageToUpdate = (firmwareBinaryRemainingBytes + 1); // 1 byte for the command followed by the remaining bytes
        byte[] messageToUpdate = new byte[sizeMessageToUpdate];
        messageToUpdate[0] = getFirmwareCommandToUpdate();
        for (int i = 1; i < sizeMessageToUpdate; i++)
        {
            messageToUpdate[i] = firmwareBinary.ReadByte();
            firmwareBinaryReadPtr++;
        }

        firmwareBinaryRemainingBytes= 0;

        USBManager.Instance.sendDataToHardware(messageToUpdate);
    }

    public void sendFWBinary()
    {
        // A zero-length file leaves the remaining count at 0, so only a one-byte packet holding
        // the command is sent.
        if(firmwareBinaryReadPtr == 0){
            firmwareBinaryRemainingBytes = (int)firmwareBinary.BaseStream.Length;
        }
        if (firmwareBinaryRemainingBytes >= StaticVars.FW_DATA_BUFFER_SIZE)
        {
            SendFullFWPacket();
        }
        else
        {
            SendRemainingFWPacket();
        }
    }

    //*****************************     REQUEST COMAND    **************************
    void sendRequestCommand(){
        // Five bytes: the target's request command, then the file size big-endian. For example,
        // 70000 bytes (0x00011170) becomes 00 01 11 70. The size is also kept for the percentage.
        byte comm = getUpdatedRequestCommand();
        firmwareBinarySize = (int)(firmwareBinary.BaseStream.Length);
        byte[] messageToUpdate = new byte[5];
        messageToUpdate[0] = comm;
        messageToUpdate[1] = (byte)((firmwareBinarySize >> 24) & 0xFF);
        messageToUpdate[2] = (byte)((firmwareBinarySize >> 16) & 0xFF);
        messageToUpdate[3] = (byte)((firmwareBinarySize >> 8) & 0xFF);
        messageToUpdate[4] = (byte)((firmwareBinarySize >> 0) & 0xFF);

        USBManager.Instance.sendDataToHardware(messageToUpdate);
    }

    void sendResetCmd(){
        // A single byte holding the target's reset command.
        byte[] messageToUpdate = new byte[1];
        messageToUpdate[0] = getFinishedFWUpdateCommand();

        USBManager.Instance.sendDataToHardware(messageToUpdate);
    }

    private bool getAckState()
    {
        // Reading consumes the flag, so each ACK advances the state machine by only one step.
        if (receivedAck == true)
        {
            receivedAck = false;
            return true;
        }
        else return false;
    }

    private bool getNakState()
    {
        // Reading consumes the flag in the same way as getAckState.
        if (receivedNak == true)
        {
            Debug.Log("getNakState() WARNING!!! receivedNak = true!");
            receivedNak = false;
            return true;
        }
        else return false;
    }

    void OnDestroy()
    {
        // Lets a running update thread see the cancellation on its next pass and clean up.
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
    }
}
