/*
 * Finds, opens and talks to the USB serial device. A coroutine polls the port list every
 * pollInterval seconds. It opens the first port whose name contains the device string, and when
 * that port disappears it closes it and forces any firmware update to idle. Outgoing messages are
 * framed with start, end and escape bytes plus a checksum. They are then cut into fixed-size
 * link-layer fragments, each with a header and its own checksum. Incoming fragments are checked
 * the same way and unescaped using receive state kept between calls. Complete frames with a good
 * checksum go to CommManager.processCmd.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using UnityEngine;
using UnityEngine.UI;

public class USBManager : MonoBehaviour {
	/// <summary>
	/// -1 before any frame starts. After a start byte, it counts the bytes stored in _rxUSB,
	/// including the trailing checksum.
	/// </summary>
	private int _rxDataLength = -1;
	/// <summary>
	/// A frame opens with startByte and closes with endByte. escByte marks the byte after it as
	/// plain data.
	/// </summary>
	private enum commEscapeChars {
		startByte = 0x3C,
		endByte = 0x3E,
		escByte = 0x7F
	};
	[HideInInspector]
	string usbDevicePort = "";

	public static SerialPort USBPort;
	public Text statusTextComponent;
	public float pollInterval = 1f;

	const int baudrate = 115200;

	private static USBManager _instance;
	
	[HideInInspector]
	private bool _isConnected;
	[HideInInspector]
	private bool _usbDeviceDetected;

	/// <summary>
	/// This receive state persists across processRxData calls, so one frame can span several
	/// fragments.
	/// </summary>
	private bool _rxInProgress;
	private bool _previousWasESC;
	private bool _rxSuccessful;
	private int _rxDataIndex;
	List<byte> _rxUSB;

	public static USBManager Instance
	{
		get { return _instance; }
	}

	void Awake() {
		if (_instance == null) {
			_instance = this;
		} else {
			Destroy(this);
		}
	}


	void Start() {
		_rxUSB = new List<byte>();
		_rxInProgress = false;
		_previousWasESC = false;
		_rxSuccessful = false;
		_rxDataIndex = 0;
		_rxDataLength = -1;

		StartCoroutine(CheckUsbLoop());
	}

	private void Update() {
	}

	void OnApplicationQuit() {
	}

	private IEnumerator CheckUsbLoop() {
		while (true) {
			// Runs once per pollInterval on the main thread through the coroutine.
			lookForHardware();
			yield return new WaitForSeconds(pollInterval);
		}
	}

	/// <summary>
	/// The detected flag reflects only this scan, while the port name keeps the last match. Three
	/// cases act. Detected but not connected opens the port. Both true refreshes the status text.
	/// Connected but not detected marks the device disconnected, forces the update state machine to
	/// idle so its thread cleans up, and closes the port.
	/// </summary>
	public void lookForHardware() {
		// Look for a serial port whose name contains "Constellation"
		string[] portNames = SerialPort.GetPortNames();
		_usbDeviceDetected = false;
		for (int i = 0; i < portNames.Length; i++) {
			if (portNames[i].Contains("Constellation")) {
				_usbDeviceDetected = true;
				usbDevicePort = portNames[i];
				break;
			} else {
				_usbDeviceDetected = false;
			}
		}

        if( isConnected() == false && deviceDetected() == true)
        {
			
			OpenUSBPort(usbDevicePort);
        }
		else if (isConnected() == true && deviceDetected() == true)
        {
			statusTextComponent.text = "Constellation has been connected." + "\nPort: " + usbDevicePort;
        }
		else if (isConnected() == true && deviceDetected() == false)
        {
            _isConnected = false;

			// Inform the user when the hardware has been disconnected.
			statusTextComponent.text = "Constellation disconnected";

            if (FWBinaryManager.updateState != FWBinaryManager.UpdateState.idle)
            {
                FWBinaryManager.updateState = FWBinaryManager.UpdateState.idle;
            }

			Close();
        }
	}

	/// <summary>
	/// Reuses an existing SerialPort object and applies the settings before opening. _isConnected
	/// is set only after Open succeeds. Returns 0 on success or when the port is already open. Any
	/// exception returns -1 and drops the object, so the next poll creates a new one.
	/// </summary>
	public int OpenUSBPort(string devPortName) {

		try {
			
				if (USBPort == null)
				{
					USBPort = new SerialPort(devPortName, baudrate);
				}
				
				USBPort.WriteTimeout = 200;
				USBPort.ReadTimeout = 200;
				USBPort.ReadBufferSize = 1024;
				USBPort.WriteBufferSize = 1024;
				USBPort.DtrEnable = true;
	
				if (USBPort.IsOpen == false) {
					USBPort.Open();
	
					Debug.Log("Port " + devPortName + " opened!");
	
					_isConnected = true;
	
					flushFIFOs();
				}
			
		}
		catch (Exception exc) {
			Debug.Log("OpenUSBPort() - USB exception caught!");
			Debug.Log(exc.Message);
			USBPort = null;
			return -1;
		}

		return 0;
	}

	public bool isConnected() {
		return _isConnected;
	}

	public bool deviceDetected() {
		return _usbDeviceDetected;
	}

	/// <summary>
	/// Handles at most one fragment per call, and only when a whole USB_DATA_BUFFER_SIZE block is
	/// waiting; fewer bytes wait for a later call. Returns -1 only when there is no open port.
	/// </summary>
	public int receiveUSBData()
	{
        if( USBPort != null )
        {
            if (USBPort.IsOpen == true)
            {
                // Process incoming data
                if (USBPort.BytesToRead >= StaticVars.USB_DATA_BUFFER_SIZE)
                {
                    processRxData(StaticVars.USB_DATA_BUFFER_SIZE);
                }
                return 0;
            }
        }
        return -1;
	}

	/// <summary>
	/// Reads one fixed-size block, strips the link layer, then passes the payload byte by byte
	/// through the escape decoder.
	/// </summary>
	int processRxData(int rxDataLength)
	{
		byte[] rxData = new byte[rxDataLength];

		int newMessageSize;
		byte[] rxAppLayerPacket;
		int rxAppLayerPacketSize;

		// Read rxData from the input packet
		for (int i = 0; i < rxDataLength; i++) {
			rxData[i] = (Byte)USBPort.ReadByte();
		}

		// Link Layer - Decode packet
		if (linkLayerDecodePacket(rxData, rxDataLength, out newMessageSize, out rxAppLayerPacket, out rxAppLayerPacketSize) != 0) {
			return -1;
		}

		// If newMessageSize != 0 then discard the previous input message
		if (newMessageSize != 0)
		{
			if (_rxInProgress)
			{
				Debug.LogWarning("Link layer: Discarding previous message... Size: " + _rxDataIndex.ToString().Trim());
			}
			_previousWasESC = false;
			_rxInProgress = false;
			_rxSuccessful = false;
			_rxDataIndex = 0;
			_rxDataLength = -1;
			_rxUSB.Clear();
		}


			// App Layer - Decode packet
			for (int i = 0; i < rxAppLayerPacketSize; i++)
			{
				byte byteReceived = rxAppLayerPacket[i];
						
				// Inside a frame, escByte sets the escape flag, endByte completes the frame and
				// any other byte is data. After an escape, the byte is stored as data whatever it
				// is. Outside a frame, only startByte matters. Example: start, 05, esc, endByte,
				// 09, end gives the data 05, endByte, 09.
				if (_rxInProgress && !_previousWasESC)
				{
					if (byteReceived == (byte)commEscapeChars.escByte)
					{
						_previousWasESC = true;
					} 
					else if (byteReceived == (byte)commEscapeChars.endByte)
					{
						_rxInProgress = false;
						_rxSuccessful = true;
					} 
					else 
					{
						_rxUSB.Add(byteReceived);
						_rxDataIndex++;
						_rxDataLength++;
						_previousWasESC = false;
					}

				} else if (_rxInProgress && _previousWasESC)
				{
					_rxUSB.Add(byteReceived);
					_rxDataIndex++;
					_rxDataLength++;
					_previousWasESC = false;
				
				} else if (!_rxInProgress && byteReceived == (byte)commEscapeChars.startByte)
				{
					_rxInProgress = true;
					_previousWasESC = false;

					_rxDataIndex = 0;
					_rxDataLength = 0;

					_rxUSB.Clear();
				}
			}


			// The last stored byte is the sender's checksum, the sum of the other bytes modulo
			// 256. Example: 10 20 30 followed by 60 passes, and CommManager gets a length of 3.
			if (_rxSuccessful)
			{

				// Verify checksum. The last byte of the frame is the checksum sent by the PC
				byte checksum = 0;
				for (int i = 0; i < (_rxDataLength-1); i++) {
					checksum += _rxUSB[i];
				}

				if (checksum == _rxUSB[_rxDataLength-1])
				{
					// Checksum: OK! Process the command
					CommManager.processCmd( _rxDataLength-1 , _rxUSB ); 
				}
				else 
				{
					Debug.Log("USB manager >> Wrong checksum. Calculated: " + checksum + "Received: " + _rxUSB[_rxDataLength-1]);
				}
				
				// Cleared so the same frame is not delivered again on the next call.
				_rxSuccessful = false;
			}

        return 0;
	}

	// Confirm that the correct data length was received, remove the protocol starting, ending and escape characters
	int linkLayerDecodePacket(byte[] data, int size, out int newMessageSize, out byte[] outData, out int outDataSize) {
		newMessageSize = 0;
		outDataSize = 0;
		outData = new byte[size];
		if (size != StaticVars.USB_DATA_BUFFER_SIZE) {
			Debug.LogWarning("Link layer: Wrong packet size");
			return -1;
		}

		for (int i = 0; i < StaticVars.LINK_LAYER_MESSAGE_SIZE_BYTES; i++) {
			newMessageSize = newMessageSize | (data[StaticVars.LINK_LAYER_MESSAGE_SIZE_INDEX+i] << i*8);
		}

		outDataSize = data[StaticVars.LINK_LAYER_FRAGMENT_SIZE_INDEX];

		if (outDataSize > StaticVars.LINK_LAYER_MAX_PAYLOAD_SIZE || (newMessageSize != 0 && newMessageSize < outDataSize)) {
			Debug.LogWarning("Link layer: Wrong message size");
			return -2;
		}

		byte dataChecksum = data[outDataSize+StaticVars.LINK_LAYER_HEADER_LENGTH];

		byte calcChecksum = 0;
		for (int i = 0; i < (outDataSize + StaticVars.LINK_LAYER_HEADER_LENGTH); i++) {
			calcChecksum += data[i];
		}

		if (calcChecksum != dataChecksum) {
			Debug.LogWarning("Link layer: Fragment checksum error. Received: " + dataChecksum + " Calculated: " + calcChecksum);
			return -3;
		}

		Buffer.BlockCopy(data, StaticVars.LINK_LAYER_PAYLOAD_INDEX, outData, 0, outDataSize);

		return 0;
	}

	public void sendUSBData(byte[] data, int length)
	{
		// Writes raw bytes with no framing or fragmenting.
		USBPort.Write(data, 0, length);	
	}

	/// <summary>
	/// Builds the frame first: startByte, each data byte (escaped if it equals a framing byte), the
	/// low byte of the sum of unescaped data (escaped the same way), then endByte. Data 01 02 gives
	/// start 01 02 03 end. 2n+4 covers the worst case, where every byte and the checksum need
	/// escaping. The frame is then written in fragments. Nothing is sent when not connected, and
	/// any exception is swallowed.
	/// </summary>
	public void sendDataToHardware(byte[] data) {

		try
		{
			if (_isConnected) {
			
				// Adding the Escape characters
				byte[] txData = new byte[2*data.Length+4]; // start and end characters + escaped checksum
				int txDataIndex = 0;
				txData[txDataIndex++] = (byte)commEscapeChars.startByte;

				int checksum = 0;
				for(int i = 0; i < data.Length; i++) {
					if (data[i] == (byte)commEscapeChars.startByte ||
					    data[i] == (byte)commEscapeChars.endByte ||
					    data[i] == (byte)commEscapeChars.escByte) {
						txData[txDataIndex++] = (byte)commEscapeChars.escByte; 
						txData[txDataIndex++] = data[i];
						checksum += data[i];
					} else {
						txData[txDataIndex++] = data[i];
						checksum += data[i];
					}
				}

				if (data.Length == 0) {
					checksum = 0;
				}

				if ((byte)(checksum & 0xFF) == (byte)commEscapeChars.startByte ||
				    (byte)(checksum & 0xFF) == (byte)commEscapeChars.endByte ||
				    (byte)(checksum & 0xFF) == (byte)commEscapeChars.escByte) {
					txData[txDataIndex++] = (byte)commEscapeChars.escByte;
				}
				txData[txDataIndex++] = (byte)(checksum & 0xFF); 

				txData[txDataIndex++] = (byte)commEscapeChars.endByte;

				// Create protocol (64 bytes for USB)
				byte[] usbData = new byte[StaticVars.USB_DATA_BUFFER_SIZE];
				int fragmentChecksum = 0;
				for (int i = 0; i < txDataIndex; i+=StaticVars.LINK_LAYER_MAX_PAYLOAD_SIZE) {
					// Each fragment carries at most LINK_LAYER_MAX_PAYLOAD_SIZE frame bytes and is
					// always written as a full USB_DATA_BUFFER_SIZE block.
					byte chunkSize = (byte)Math.Min(StaticVars.LINK_LAYER_MAX_PAYLOAD_SIZE,txDataIndex - i);
					usbData[0] = data[0]; // sequence number
					if (i == 0) {
						// Only the first fragment gets the total frame length, little-endian.
						for (int j = 0; j < StaticVars.LINK_LAYER_MESSAGE_SIZE_BYTES; j++) {
							usbData[StaticVars.LINK_LAYER_MESSAGE_SIZE_INDEX+j] = (byte)(txDataIndex >> (j*8));
						}
					}
					usbData[StaticVars.LINK_LAYER_FRAGMENT_SIZE_INDEX] = chunkSize;

					Buffer.BlockCopy(txData, i, usbData, StaticVars.LINK_LAYER_PAYLOAD_INDEX, chunkSize);

					fragmentChecksum = 0;
					for (int j = 0; j < (chunkSize + StaticVars.LINK_LAYER_HEADER_LENGTH); j++) {
						fragmentChecksum += usbData[j];
					}
					usbData[chunkSize+StaticVars.LINK_LAYER_HEADER_LENGTH] = (byte)fragmentChecksum;
					
					USBPort.Write(usbData, 0, StaticVars.USB_DATA_BUFFER_SIZE);

					// Zeroing the block leaves the size bytes at zero in later fragments, which
					// the receiver reads as a continuation.
					Array.Clear(usbData, 0, usbData.Length);
				}

			}      	

		}
		catch
		{
		}
	}

	public void Close()
	{
		// Marks the device disconnected even when no port is open. Setting the port object to null
		// makes OpenUSBPort build a new one.
		_isConnected = false;

		if (USBPort != null && USBPort.IsOpen == true)
		{
	        // Flush serial FIFOs
	        flushFIFOs();

			USBPort.Close();
			USBPort = null;
            Debug.Log("Port was closed successfully");
		}
	}


    public void flushFIFOs() {
        // Discards until both counts read zero. A null or closed port throws, and the exception is
        // caught and logged as a possible disconnection.
        try {
            // Flush RX FIFO
            while (USBPort.BytesToRead > 0) {
                USBPort.DiscardInBuffer();
            }
            // Flush TX FIFO
            while (USBPort.BytesToWrite > 0) {
                USBPort.DiscardOutBuffer();
            }
        }
        catch (Exception exc) {
            Debug.Log("flushFIFOs() - Possible device disconnection. Error: " + exc.Message);
        }
    }
}
