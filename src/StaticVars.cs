public static class StaticVars
{
    //  For Unity's hardware USB interface
    // GroundCentral
    // Official values
    public const string groundCentralVendorID = "20b1";
    public const string groundCentralProductID = "0401";


    public const int USB_OK = 0;
    public const int USB_CLOSE = -1;
    
    public const int USB_DATA_BUFFER_SIZE = 64;
    public const int BYTES_RESERVED_CMD = 1;
    public const int BYTES_RESERVED_FRAMING = 4;
    public const int DATA_BUFFER_SIZE = 60;                         //USB_DATA_BUFFER_SIZE-BYTES_RESERVED_FRAMING
    public const int FW_DATA_BUFFER_SIZE = 59;                      //USB_DATA_BUFFER_SIZE-BYTES_RESERVED_FRAMING-BYTES_RESERVED_CMD
    public const int SAMPLE_DATA_BUFFER_SIZE = 59;                  //USB_DATA_BUFFER_SIZE-BYTES_RESERVED_FRAMING-BYTES_RESERVED_CMD
    public const int PRESET_DATA_BUFFER_SIZE = 59;                  //USB_DATA_BUFFER_SIZE-BYTES_RESERVED_FRAMING-BYTES_RESERVED_CMD
    //Link Layer defines
    public const int LINK_LAYER_CHECKSUM_LENGTH = 1;            // in bytes
    public const int LINK_LAYER_HEADER_LENGTH = 6;              // in bytes
    public const int LINK_LAYER_OVERHEAD = 7;                   // Length of header + checksum (LINK_LAYER_HEADER_LENGTH + LINK_LAYER_CHECKSUM_LENGTH)
    public const int LINK_LAYER_MAX_PAYLOAD_SIZE = 57;          // USB_DATA_BUFFER_SIZE-LINK_LAYER_OVERHEAD; // in bytes
    //Message Indexes
    public const int LINK_LAYER_COMMAND_INDEX = 0;              // index in buffer where message is located
    public const int LINK_LAYER_MESSAGE_SIZE_INDEX = 1;         // index in buffer where original message size is 
    public const int LINK_LAYER_FRAGMENT_SIZE_INDEX = 5;        // index in buffer where fragment size is
    public const int LINK_LAYER_PAYLOAD_INDEX = 6;              // index in buffer where payload begins
    public const int LINK_LAYER_MESSAGE_SIZE_BYTES = 4;         // is 32 bits so 4 bytes
    
    //Firmware Files
    public const string ESP32_FILE_NAME = "constellation_esp32";
    public const string MCU_FILE_NAME = "constellation_mcu";
    public const string SATELLITE_FILE_NAME = "constellation_sat";

    public enum _systemCommands
    {
        //Satellite Commands - Start at 1 b/c 0 can be problematic w/null bytes in the stream
        CMD_SATELLITE_ONLINE_UNINITIALIZED = 1,     //Sent to app from satellite
        CMD_SATELLITE_ONLINE_INITIALIZED,           //Sent to app from satellite
        CMD_SATELLITE_DATA_FROM_CENTRAL,            //Sent to app from satellite
        CMD_SATELLITE_DECONFIG,                     //Sent to satellite from app
        CMD_SATELLITE_CONFIG,                       //Sent to satellite from app
        CMD_SATELLITE_SET_COLOR,                    //Sent to satellite from app
        CMD_SATELLITE_SET_SERIAL_NUMBER,            //Sent to satellite from app
        CMD_SATELLITE_REAL_TIME_DATA,               //Sent to app from satellite
        CMD_SATELLITE_SEND_DATA_NET2APP_CORE,       //Sent to satellite from app
        CMD_SATELLITE_APP_ESB_INIT,                 //Sent to satellite from app
        CMD_SATELLITE_NET_ESB_READY,                //Sent to app from satellite
        CMD_SATELLITE_APP_SET_PIPE,                 //Sent to satellite from app
        CMD_SATELLITE_APP_SET_RF_CHANNEL,           //Sent to satellite from app
        //Central Commands
        CMD_CENTRAL_SET_RF_CHANNEL,                 //Sent to central from app
        CMD_CENTRAL_SET_PHANTOM_POWER,              //Sent to central from app
        CMD_CENTRAL_ERASE_SOUND_FILES,              //Sent to central from app
        CMD_CENTRAL_SET_INITIAL_POSITION,           //Sent to central from app
        //---Updater
        //ESP App Comands
        CMD_APP_REQUEST_UPDATE_SATELLITE,            //Central asks app for Satellite Update
        CMD_APP_SATELLITE_FIRMWARE_PAYLOAD,          //Payload portion of NewSatelliteFW
        CMD_APP_SATELLITE_FIRMWARE_RESET,            //Command to reset satellite updater
        CMD_APP_CMD_REQUEST_UPDATE_ESP32,            //Central asks app for ESP32 Update
        CMD_APP_ESP32_FIRMWARE_PAYLOAD,              //Payload portion of NewESP32FW
        CMD_APP_ESP32_FIRMWARE_RESET,                //Command to reset ESP32 updater
        CMD_APP_REQUEST_UPDATE_MCU,                  //Central asks app for MCU update
        CMD_APP_MCU_FIRMWARE_PAYLOAD,                //Payload portion of NewMCUFW
        CMD_APP_MCU_FIRMWARE_RESET,                  //Command to reset MCU updater
        CMD_APP_REQUEST_NEW_FILE,                  //Request command to send new sound file to MCU flash 
        CMD_APP_NEW_FILE_PAYLOAD,                //Payload portion of NewSampleFile
        CMD_APP_DELETE_FS_FILES,                     //Delete all files in FS  
        CMD_APP_RECEIVED_UNKNOWN_CMD,                //Unknown Command Received               
        // MCU Responses
        CMD_MCU_FIRMWARE_VERSION,                  //MCU returns its firmware version
        CMD_MCU_REAL_TIME_DATA,                    //MCU is sending realtime data
        CMD_MCU_RESPONSE_UPDATER_READY,            //MCU responds that it's ready for an update command
        CMD_MCU_RESPONSE_RECEIVED_SUCCESS,         //MCU responds that it received update w/o errors 
        CMD_MCU_RESPONSE_FIRMWARE_UPDATE_ERROR,    //MCU responds that it experience an error in the Update app
        CMD_MCU_RESPONSE_NEW_FILE_REQUEST_READY,        //MCU responds that it's ready for a New File Upload 
        CMD_MCU_RESPONSE_NEW_FILE_PAYLOAD_SUCCESS,      //MCU responds that it sucessfully received a payload portion
        CMD_MCU_RESPONSE_NEW_FILE_ERROR,                //MCU responds that it received an error during New File Upload
        CMD_MCU_RESPONSE_SAVE_NEW_FILE_SUCCESS,         //MCU responds that it sucessfully saved the file
        CMD_MCU_RESPONSE_DELETE_FILES_SUCCESS,          //MCU responds that it sucessfully deleted all Sound Files
        CMD_MCU_RESPONSE_DELETE_FILES_ERROR,            //MCU responds that it Failed to Delete Sound Files 
        CMD_MCU_RESPONSE_RECEIVED_UNKNOWN_CMD,           //MCU Recieved unknown command
        //ESP Commands 
        //--- Satellite Control ---//
        CMD_ESP32_PAIR_NEW_SATELLITE,
        CMD_ESP32_FACTORY_RESET,
        //--- Levels ---/
        CMD_ESP32_INPUT_GAIN_UPDATE,
        CMD_ESP32_OUTPUT_LEVEL_UPDATE,
        //--- Preset ---/
        CMD_ESP32_PRESET_UPDATE,
        CMD_ESP32_PRESET_BYPASS_UPDATE,
        //--- FX Control Commands ---//
        CMD_ESP32_FX_SLIDER_MIN_UPDATE, //Provides 0-100 quantity
        CMD_ESP32_FX_SLIDER_MAX_UPDATE, //Provides 0-100 quantity
        CMD_ESP32_FX_REF_PARAM_UPDATE,  //Gain, or whatever governing param is selected
        CMD_ESP32_FX_SENSITIVITY_UPDATE,
        CMD_ESP32_FX_ATTACK_UPDATE,
        CMD_ESP32_FX_DECAY_UPDATE,
        CMD_ESP32_FX_CONTROL_INPUT_ENABLE,
        CMD_ESP32_FX_CONTROL_INPUT_SET,
        CMD_ESP32_FX_INVERT,
        //--- MIDI Slider Control Commands ---//
        CMD_ESP32_MIDI_SLIDER_THRESHOLD_UPDATE,
        CMD_ESP32_MIDI_SLIDER_SENSITIVITY_UPDATE,
        CMD_ESP32_MIDI_SLIDER_ATTACK_UPDATE,
        CMD_ESP32_MIDI_SLIDER_DECAY_UPDATE,
        CMD_ESP32_MIDI_CONTROL_INPUT_ENABLE,
        CMD_ESP32_MIDI_SOLO,
        //--- MIDI MSg Parameters ---//
        CMD_ESP32_MIDI_CHANNEL,
        CMD_ESP32_MIDI_MSG_TYPE,
        CMD_ESP32_MIDI_MSG_NUMBER,
        CMD_ESP32_MIDI_START_VALUE, //Provides 0-100 quantity
        CMD_ESP32_MIDI_END_VALUE,   //Provides 0-100 quantity
        CMD_ESP32_MIDI_NOTE,        //Provides 0-100 quantity
        CMD_ESP32_MIDI_END_NOTE,    
        CMD_ESP32_MIDI_ENABLE_ARPEGGIO,
        CMD_ESP32_MIDI_SCALE,
        CMD_ESP32_MIDI_CONTROL_INPUT_SET,
        CMD_ESP32_MIDI_INVERT,
        CMD_ESP32_MIDI_CONTROL_LAW,
        //--- Sample Slider Control Commands ---//
        CMD_ESP32_SOUND_SAMPLE_SLIDER_THRESHOLD_UPDATE,
        CMD_ESP32_SOUND_SAMPLE_SLIDER_SENSITIVITY_UPDATE,
        CMD_ESP32_SOUND_SAMPLE_SLIDER_ATTACK_UPDATE,
        CMD_ESP32_SOUND_SAMPLE_SLIDER_DECAY_UPDATE,
        CMD_ESP32_SOUND_SAMPLE_SLIDER_SOUND_LEVEL_UPDATE, //Provides 0-100 quantity
        CMD_ESP32_SOUND_SAMPLE_CONTROL_INPUT_ENABLE,
        CMD_ESP32_SOUND_SAMPLE_CONTROL_INPUT_SET,
        CMD_ESP32_SOUND_SAMPLE_INVERT,
        //--- Info Request ---//
        CMD_MCU_AVAILABLE_SOUND_SAMPLES,                    //Central List of Available Sounds on MCU
        CMD_ESP32_SATELLITE_ENABLE,                        //Central Enable or Disable a Satellite 
        CMD_SATELLITE_SYNC,                                //Central sync up to 3 satellites per task - use ApplicationManager::task_name/id to assign
        // --- CMD from simulator
        CMD_ESP32_SATELLITE_ONLINE,                        //mentioning a satellite is online
        CMD_ESP32_FX_CHANGE,                               //Swaps FX within FXblock, preferred for directly connected satellites (only constellation fx) based on allowable FX list
        CMD_ESP32_FX_BYPASS,                               //Bypasses FX, preferred for directly connected satellites (only constellation fx)
        CMD_APP_REQUEST_NEW_PRESET_FILE,                   //Request command to send new preset file to central ESP32 flash
        CMD_APP_NEW_PRESET_FILE_PAYLOAD,                   //Payload portion of new preset file
        CMD_APP_ERASE_PRESET_FILES,                        //Request command to delete preset files from central ESP32 flash
        CMD_ESP32_RESPONSE_NEW_PRESET_FILE_REQUEST_READY,  //Responds to CMD_APP_REQUEST_NEW_PRESET_FILE
        CMD_ESP32_RESPONSE_NEW_PRESET_FILE_PAYLOAD_SUCCESS,//Responds to CMD_APP_NEW_PRESET_FILE_PAYLOAD
        CMD_ESP32_RESPONSE_NEW_PRESET_FILE_ERROR,          //Error during new preset file upload
        CMD_ESP32_RESPONSE_ERASE_PRESET_FILES_SUCCESS,     //Responds to CMD_APP_ERASE_PRESET_FILES
        CMD_ESP32_RESPONSE_ERASE_PRESET_FILES_ERROR,       //Responds to CMD_APP_ERASE_PRESET_FILES
        CMD_APP_REQUEST_READ_FILE,                         //App requests the contents of a file at a time
        CMD_ESP32_RESPONSE_READ_FILE_SUCCESS,              //File was read fine
        CMD_ESP32_RESPONSE_READ_FILE_ERROR,                //Couldn't find the file
        CMD_ESP32_FORWARD_REALTIME_DATA_VIA_USB,           //ESP32 will forward any incoming message to the central's serial connection
        CMD_MCU_REAL_TIME_DATA_TIMEOUT,                     //CMD to notify app of lost MCU realtime data stream
        CMD_APP_FACTORY_FS_UPDATE_REQUEST,                  //Request enter MCU FS factory file updater
        CMD_APP_FACTORY_FS_UPDATE_PAYLOAD,                  //Payload of new MCU FS
        CMD_ESP32_RESPONSE_FACTORY_FS_UPDATE_SUCCESS,       //Factory FS update succeeded
        CMD_ESP32_RESPONSE_FACTORY_FS_UPDATE_ERROR          //Factory FS update failed
    };

}
