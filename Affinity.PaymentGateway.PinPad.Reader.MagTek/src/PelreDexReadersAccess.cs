/*
 * Exposes three hardware readers to COM clients through one class: a PIN pad driven by IPADLib, a
 * serial-port device read in one timed burst, and a check scanner reached through P/Invoke calls
 * into mtxmlmcr.dll. PIN and card reads run asynchronously. ReadPin and ReadPan set a status
 * string to "Reading" and start a device request, and the library's completion events later store
 * the result and set "Success" or "Fail", so callers poll the status and then fetch the value. The
 * serial path needs SetSerialPort or IsBT90DeviceReady before any open, read or close. The check
 * path does a whole scan in OpenExcellaAndProcessCheck, keeps the images and MICR text in fields,
 * and leaves the device open until CloseExcella.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using IPADLib;
using System.IO.Ports;
using System.IO;
using System.Threading;

namespace Affinity.PaymentGateway.PinPad.Reader.MagTek
{
    /// <summary>
    /// Registered with COM under a fixed class id; AutoDual generates a class interface from the
    /// public members, so COM clients can reach the getters and properties declared here as well as
    /// the interface methods.
    /// </summary>
    [ComVisible(true)]
    [Guid("5C5AF886-5FE3-4a9a-A8B4-9EC4645284FC")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PelreDexReadersAccess : IPelreDexReadersAccess, IObjectSafety
    {
        /// <summary>
        /// Option bits combined in GetInterfaceSafetyOptions, where both are reported as supported
        /// and enabled for every interface id.
        /// </summary>
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x1;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x2;
        private const int S_OK = 0x0;
        /// <summary>
        /// Status codes from mtxmlmcr.dll: zero means success, and the not-found code is the only
        /// failure MTMICRGetDevice is tested against.
        /// </summary>
        private const short MICR_ST_OK = 0;
        private const short MICR_ST_DEVICE_NOT_FOUND = 6;
        /// <summary>
        /// Path returned by FindIPAD in the constructor; it is set only there, and Open treats null
        /// as no PIN pad present and throws.
        /// </summary>
        private string iPadPath;
        private IPAD pinPad;
        private DeviceManager deviceManager;
        /// <summary>
        /// Created by SetSerialPort; OpenBT90, CloseBT90 and GetDataFromBT90 all use it directly,
        /// so SetSerialPort or IsBT90DeviceReady must run first.
        /// </summary>
        private SerialPort serialPort;	//bluetooth
	/// <summary>
	/// Set only when MTMICROpenDevice succeeds; CloseExcella closes the device only while it is
	/// true.
	/// </summary>
	private bool isExcellaOpen;	//excella
	
	//excella
	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRGetImage(
        	string strDeviceName,
        	string strImageID,
        	[Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 3)]
		byte[] imageBuf,
        	ref int nBufLength);

    	/// <summary>
    	/// Writes the name of the device at the given context into the builder; that name is then
    	/// passed to every later device call.
    	/// </summary>
    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRGetDevice(
        	int dwDeviceContext,
        	StringBuilder strDeviceName);

    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRQueryInfo(
        	string strDeviceName,
        	string strQueryParm,
        	StringBuilder strResponse,
        	ref int nResponseLength);

    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRSendCommand(
        	string strDeviceName,
        	string strSendParm,
        	StringBuilder strResponse,
        	ref int nResponseLength);

    	/// <summary>
    	/// SetupOptions calls this repeatedly on one builder and passes the final text to
    	/// MTMICRProcessCheck as the scan options.
    	/// </summary>
    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRSetValue(
        	StringBuilder strOptions,
        	string strSection,
        	string strKey,
        	string strValue,
        	ref int nActualLength);

    	/// <summary>
    	/// Reads one key from a section of the document text returned by MTMICRProcessCheck;
    	/// results come back as text, so numeric values are parsed with Convert.ToInt32.
    	/// </summary>
    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRGetValue(
        	string strDocInfo,
        	string strSection,
        	string strKey,
        	StringBuilder strResponse,
        	ref int nResponseLength);

    	/// <summary>
    	/// Indexed form of MTMICRSetValue; indexes 1 and 2 address the two image entries configured
    	/// in SetupOptions.
    	/// </summary>
    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRSetIndexValue(
        	StringBuilder strOptions,
        	string strSection,
        	string strKey,
        	int nIndex,
        	string strValue,
        	ref int nActualLength);

    	/// <summary>
    	/// OpenExcellaAndProcessCheck uses index 1 for the front image and 2 for the back, matching
    	/// the ImageSide values set in SetupOptions.
    	/// </summary>
    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRGetIndexValue(
        	string strDocInfo,
        	string strSection,
        	string strKey,
        	int nIndex,
        	StringBuilder strResponse,
        	ref int nResponseLength);

    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRProcessCheck(
        	string strDeviceName,
        	string strOptions,
        	StringBuilder strResponse,
        	ref int nResponseLength);

    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRSetLogFileHandle(
        	int hLogHandle);

    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRSetLogEnable(
        	int nEnable);

    	/// <summary>
    	/// Must succeed before MTMICRProcessCheck; on failure the open flags are cleared and the
    	/// scan is skipped without an exception.
    	/// </summary>
    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICROpenDevice(
        	string strDeviceName);

    	[DllImport("mtxmlmcr.dll", SetLastError = true)]
    	private static extern int MTMICRCloseDevice(
        	string strDeviceName);
        
   	/// <summary>
   	/// Options text built by SetupOptions and consumed by MTMICRProcessCheck; reset to empty by
   	/// ProcessInit.
   	/// </summary>
   	private string	m_strOptions;
    	/// <summary>
    	/// Document text from the last MTMICRProcessCheck; every later MTMICRGetValue and
    	/// MTMICRGetIndexValue call reads from it.
    	/// </summary>
    	private string 	m_strDocInfo;
    	/// <summary>
    	/// Image ids read from the ImageURL key and passed to MTMICRGetImage to fetch the bytes.
    	/// </summary>
    	private string  strFrontImageID;
    	private string  strBackImageID;
    	/// <summary>
    	/// Sizes parsed from ImageSize; a value of zero skips fetching that side.
    	/// </summary>
    	private int nFrontImageSize;
    	private int nBackImageSize;
    	/// <summary>
    	/// Starts as an empty array so GetFrontImage returns an empty string before any scan.
    	/// </summary>
    	private byte[] FrontImageFile = new byte[0];            // the image data to be saved
   	 /// <summary>
    	/// Property Name:  Image data buffer
    	/// Available:	Front or Back
    	/// </summary>
    	public byte[] FrontImage
    	{
    		get { return FrontImageFile; }
    		set { FrontImageFile = value; }
    	}
    
    	/// <summary>
    	/// Set from ImageSize before MTMICRGetImage runs, so it keeps the reported size even if the
    	/// image fetch fails.
    	/// </summary>
    	private int dFrontImageSize;            // the image data length to be saved
    	/// <summary>
    	/// Property Name:  Binary Image Buffer Size
    	/// Available: AfterImageIsAvailable
    	/// </summary>
    	public int FrontImageSize
    	{
    		get { return dFrontImageSize; }
    		set { dFrontImageSize = value; }
    	}
    
    
    	private byte[] BackImageFile = new byte[0];            // the image data to be saved
    	/// <summary>
    	/// Property Name:  Image data buffer
    	/// Available:	Front or Back
    	/// </summary>
    	public byte[] BackImage
    	{
		get { return BackImageFile; }
		set { BackImageFile = value; }
    	}
    
    	private int dBackImageSize;            // the image data length to be saved
    	/// <summary>
    	/// Property Name:  Binary Image Buffer Size
    	/// Available: AfterImageIsAvailable
    	/// </summary>
    	public int BackImageSize
    	{
    		get { return dBackImageSize; }
   		set { dBackImageSize = value; }
    	}
    
    
    	/// <summary>
    	/// Null until a scan reaches ProcessInit, which sets it to empty; filled from the MICRRaw
    	/// key only when the scan's ReturnCode is 0.
    	/// </summary>
    	private string dMicrData;
    	/// <summary>
    	/// Property Name:  MICR
    	/// Available: AfterImageIsAvailable
    	/// </summary>
    	public string MicrData
    	{
    		get { return dMicrData; }
    		set { dMicrData = value; }
    	}

	//excella
    	private bool isReady;
    	/// <summary>
    	/// Mirrors isExcellaOpen after each open attempt in OpenExcellaAndProcessCheck.
    	/// </summary>
    	public bool IsExcellaReady
    	{
    		get { return isReady; }
    		set { isReady = value; }
    	}
    
    	/// <summary>
    	/// Name reported by MTMICRGetDevice; CloseExcella closes the device by this name.
    	/// </summary>
    	private string dDeviceName;
    	public string DeviceName
    	{
    		get { return dDeviceName; }
    		set { dDeviceName = value; }
    	}

        /// <summary>
        /// Guards Open, Close, Cancel, ReadPin and ReadPan; the read methods do nothing while it is
        /// false.
        /// </summary>
        private bool isOpen = false;
        /// <summary>
        /// Last PIN result as KSN hex, a comma, then EPB hex; empty after a failed request.
        /// </summary>
        private string lastPin = string.Empty;
        /// <summary>
        /// Moves from "Idle" to "Reading" when a request starts, then to "Success" or "Fail" when
        /// the completion event fires.
        /// </summary>
        private string pinStatus = "Idle";
        /// <summary>
        /// Track text from the last card read joined with no separator; empty after a failure.
        /// </summary>
        private string lastPan = string.Empty;
        private string panStatus = "Idle";

        public PelreDexReadersAccess()
        {
            pinPad = new IPAD();
            deviceManager = new DeviceManager();
            iPadPath = deviceManager.FindIPAD();

            // The handlers are attached before any request can start, so results from ReadPin and
            // ReadPan always reach the fields.
            pinPad.PINRequestCompleteEvent += new PINRequestCompleteEventHandler(pinPad_PINRequestCompleteEvent);
            pinPad.CardRequestCompleteEvent += new CardRequestCompleteEventHandler(pinPad_CardRequestCompleteEvent);
        }

        /// <summary>
        /// Stores card data only when both the operation status and the card status are OK.
        /// </summary>
        void pinPad_CardRequestCompleteEvent(object sender, CardRequestCompleteEventArgs e)
        {
            if (e.OpStatus == IPADStatus.OK && e.CardStatus == CardStatus.OK)
            {
                // Cleared first because tracks are appended with +=, so a previous card's data
                // would otherwise stay in front.
                lastPan = string.Empty;

                // Each track is added only if its own status is OK and its data is not null; for
                // tracks 1 and 2 of "ABC" and "123" the result is "ABC123", and a bad track 1
                // leaves just "123".
                if (e.card.Track1Status == IPADStatus.OK && e.card.Track1 != null)
                    lastPan += Encoding.ASCII.GetString(e.card.Track1);

                if (e.card.Track2Status == IPADStatus.OK && e.card.Track2 != null)
                    lastPan += Encoding.ASCII.GetString(e.card.Track2);

                if (e.card.Track3Status == IPADStatus.OK && e.card.Track3 != null)
                    lastPan += Encoding.ASCII.GetString(e.card.Track3);

                panStatus = "Success";
            }
            else
            {
                lastPan = string.Empty;
                panStatus = "Fail";
            }

        }

        /// <summary>
        /// Turns len bytes of b, starting at start, into uppercase hex with two digits per byte;
        /// for b = {0x01, 0xAB, 0x10}, start 1 and len 2 it returns "AB10". Indexes past the array
        /// end throw IndexOutOfRangeException.
        /// </summary>
        private string MakeHex(byte[] b, int start, int len)
        {
            // strings have a max of 2GB so no worry about buffer overflow 

            StringBuilder ret = new StringBuilder(len * 2);

            for (int i = 0; i < len; ++i)
            {
                ret.Append(b[i + start].ToString("X2"));
            }

            return ret.ToString();
        }


        /// <summary>
        /// Converts both arrays whole when OpStatus is OK; KSN {0x0A, 0xFF} and EPB {0x12} give
        /// "0AFF,12".
        /// </summary>
        void pinPad_PINRequestCompleteEvent(object sender, PINRequestCompleteEventArgs e)
        {
            if (e.OpStatus == IPADStatus.OK)
            {
                lastPin = MakeHex(e.KSN, 0, e.KSN.Length)
                        + "," + MakeHex(e.EPB, 0, e.EPB.Length);

                pinStatus = "Success";
            }
            else
            {
                lastPin = string.Empty;
                pinStatus = "Fail";
            }
        }

        /// <summary>
        /// True when the constructor's FindIPAD call returned any non-null path; it does not
        /// contact the pad.
        /// </summary>
        public bool IsIPadAvaialable()
        {
            return !(iPadPath == null);
        }

        public void Open()
        {
            // Repeat calls return early, so Connect runs once per open session.
            if (isOpen) return;

            // With no path the exception message ends right after "path ", since concatenating
            // null adds nothing.
            if (IsIPadAvaialable())
            {
                pinPad.Connect(iPadPath);
                isOpen = true;
            }
            else
                throw new Exception("Cannot open session for path " + iPadPath);
        }

        public void Close()
        {
            if (isOpen)
            {
                // A pending request is cancelled before the connection is closed.
                pinPad.CancelOperation();
                pinPad.Close();
                isOpen = false;
            }
        }
        
        /// <summary>
        /// Cancels a pending request but keeps the session open; the status fields are not changed
        /// here.
        /// </summary>
        public void Cancel()
        {
            if (isOpen)
            {
                pinPad.CancelOperation();
            }
        }

        /// <summary>
        /// Returns at once; the result arrives through pinPad_PINRequestCompleteEvent, so callers
        /// poll GetPinReadStatus until it leaves "Reading" and then call GetPin.
        /// </summary>
        public void ReadPin()
        {
            if (isOpen)
            {
                // Set before RequestPIN so a poll right after this call does not see the previous
                // "Success" or "Fail".
                pinStatus = "Reading";
                pinPad.RequestPIN(15, PinMsg.EnterPin, 4, 8, Buzzer.SingleBeep, 0);
            }
        }

        public string GetPinReadStatus()
        {
            return pinStatus;
        }

        /// <summary>
        /// Returns the stored value even while a new read is in progress, so the status should be
        /// checked first.
        /// </summary>
        public string GetPin()
        {
            return lastPin;
        }

        /// <summary>
        /// Same pattern as ReadPin: poll GetPanReadStatus, then call GetPan.
        /// </summary>
        public void ReadPan()
        {
            if (isOpen)
            {
                panStatus = "Reading";
                // The two card messages are combined as flags in one argument.
                pinPad.RequestCard(20, CardMsg.PleaseSwipeCard | CardMsg.PleaseSwipeAgain, Buzzer.DoubleBeep);
            }
        }

        public string GetPanReadStatus()
        {
            return panStatus;
        }

        public string GetPan()
        {
            return lastPan;
        }

        /// <summary>
        /// Reports both option bits as supported and enabled for any requested interface id and
        /// returns S_OK every time.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            return S_OK;
        }

        /// <summary>
        /// Returns S_OK for any mask without storing it; GetInterfaceSafetyOptions keeps reporting
        /// the same fixed bits.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            return S_OK;
        }
		
	//for BLuetooth
	public void SetSerialPort(string port)
	{
        	// Any earlier port is closed before being replaced; the new port uses 115200 baud, no
        	// parity, 8 data bits and one stop bit, and is not opened here.
        	try
		{
			if (serialPort != null) CloseBT90();
			serialPort = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);  			
		}
		catch(Exception ex)
		{
			// Any failure while closing or creating the port surfaces as this one message.
			throw new Exception("Bluetooth connection not available");
		}
    	 }

    	/// <summary>
    	/// Creates and opens the port in one step and leaves it open, ready for GetDataFromBT90.
    	/// </summary>
    	public bool IsBT90DeviceReady(string port)
    	{
        	SetSerialPort(port);
        	OpenBT90();
        	return serialPort.IsOpen;
    	}

    	/// <summary>
    	/// Joins the system's serial port names with commas, such as "COM1,COM4"; with no ports it
    	/// returns an empty string.
    	/// </summary>
    	public string GetAvailablePort() //find available COM port
    	{
        	StringBuilder sb = new StringBuilder();
        
        	string[] ports = SerialPort.GetPortNames();
        
        	foreach (string port in ports)
        	{
            		// The first name is appended bare and each later one with a leading comma.
            		if (sb.ToString() != "") sb.Append("," + port);
            		else sb.Append(port);
        	}

        	return sb.ToString();       
    	}

    	public void OpenBT90()
    	{ 
        	// Checking IsOpen first avoids the InvalidOperationException that SerialPort.Open
        	// raises on a port that is already open.
        	if (!serialPort.IsOpen) serialPort.Open(); 
    	}

    	public void CloseBT90()
    	{
        	// Does nothing on a closed port, so GetDataFromBT90 can close the port both inside its
        	// loop and in finally.
        	if (serialPort.IsOpen) serialPort.Close();
    	}

    	/// <summary>
    	/// Waits up to 10 seconds for the first bytes, sleeps 2 seconds so the rest can arrive,
    	/// reads everything buffered and closes the port; on timeout it returns an empty string. It
    	/// reads from serialPort, which must already be open.
    	/// </summary>
    	public string GetDataFromBT90(string port)
    	{
        	string data = "";

        	try
        	{   
            		DateTime startTime = DateTime.Now;
            		// DTR and RTS are raised and RTS flow control chosen before polling starts.
            		serialPort.DtrEnable = true;
            		serialPort.RtsEnable = true;
			serialPort.Handshake = Handshake.RequestToSend;

            //wait for response
            		while (data == "")
            		{
                		// Elapsed time is measured against DateTime.Now on each pass; the loop
                		// polls BytesToRead without sleeping until data appears or 10000 ms have
                		// passed.
                		TimeSpan elapseTime = DateTime.Now - startTime;
                		if (elapseTime.TotalMilliseconds > 10000) break;//time out after 10 seconds

                		if (serialPort.BytesToRead != 0)
                		{
                    			// The pause matters because ReadExisting returns only what is
                    			// buffered at that moment.
                    			Thread.Sleep(2000);//wait 2 second
                   			data = serialPort.ReadExisting();

                    			CloseBT90();
                    			break;
                		}
            		}
        	}
		catch(Exception ex)
		{
			throw ex;
		}
        	finally
        	{
            		// Runs on every exit path, so the port is closed after each read and the next
            		// read needs OpenBT90 again.
            		CloseBT90();
        	}
        
        	return data;
    	}

	//excella
	/// <summary>
    	/// Scan check and retrieve data from excella scanner
    	/// </summary>
    	public void OpenExcellaAndProcessCheck()
    	{
        	// Does the whole scan in one call: find and open the first device, clear earlier
        	// results, build options, read the check, then copy both images and the MICR line into
        	// fields. Failures after the device opens throw; failures finding or opening it only
        	// clear the ready flags. The device stays open until CloseExcella.
        	int nStat;
        	StringBuilder strResponse = new StringBuilder();
        	StringBuilder strDeviceName = new StringBuilder();
        	strResponse.Capacity = 4096;
        	// The DLL writes the actual length back through this ref value, so it is reset to 4096
        	// before each later call that reuses strResponse.
        	int nResponseLength = 4096;	// Length of the response string that will be returned in sResponse

        	// Context 0 selects the first device; only the not-found code counts as failure here.
        	nStat = MTMICRGetDevice(0, strDeviceName);
       		if (nStat != MICR_ST_DEVICE_NOT_FOUND) // success
        	{
            		DeviceName = strDeviceName.ToString();
            		nStat = MTMICROpenDevice(strDeviceName.ToString());
            		if (nStat == MICR_ST_OK)
            		{
                		isExcellaOpen = true;
				IsExcellaReady = isExcellaOpen;

                		// Clears results of any previous scan, so a failure below leaves empty
                		// images and MICR text rather than old ones.
                		ProcessInit();

                		// setup check options
                		nStat = SetupOptions();
                		// SetupOptions returns -1 at its first failed setting, so any non-zero
                		// value ends here.
                		if (nStat == MICR_ST_OK)
                		{
                    			// process check.  MTMICRProcessCheck calls the underline code to perform the complete process of eject the check and read the check image and micr line.
                    			nStat = MTMICRProcessCheck(strDeviceName.ToString(), m_strOptions, strResponse, ref nResponseLength);

                    			if (nStat == MICR_ST_OK)
                    			{
                        			// save returned json string
                        			m_strDocInfo = strResponse.ToString();

                        // check the status of the command to determine whether the check is properly processed
                        			nResponseLength = 4096;
                        			// The process call can succeed while the check itself fails,
                        			// so the ReturnCode key decides; only 0 goes on to read
                        			// images.
                        			nStat = MTMICRGetValue(m_strDocInfo, "CommandStatus", "ReturnCode", strResponse, ref nResponseLength);
                        			string strResult = strResponse.ToString();
                        			// An empty or non-numeric value makes Convert.ToInt32 throw
                        			// FormatException.
                        			int nResult = Convert.ToInt32(strResult);
                        			if (nResult == 0)
                        			{
                            // retrieve image information to construct the imageid
                            				nResponseLength = 4096;
                            				// Index 1 is the front side, as configured in
                            				// SetupOptions.
                            				nStat = MTMICRGetIndexValue(m_strDocInfo, "ImageInfo", "ImageSize", 1, strResponse, ref nResponseLength);
                            				strResult = strResponse.ToString();
                            				nFrontImageSize = Convert.ToInt32(strResult);
                            
                            				// A size of 0 skips the fetch, leaving FrontImage
                            				// empty from ProcessInit and FrontImageSize at 0.
                            				if (nFrontImageSize > 0)
                            				{
								nResponseLength = 4096;
								nStat = MTMICRGetIndexValue(m_strDocInfo, "ImageInfo", "ImageURL", 1, strResponse, ref nResponseLength);
                               					strFrontImageID = strResponse.ToString();//"MEMORY\n006A"

                                				FrontImageSize = nFrontImageSize;
                                				// The buffer is sized from the reported ImageSize,
                                				// and the same count passed by ref tells the
                                				// marshaller how many bytes to copy back.
                                				byte[] imageBuf = new byte[nFrontImageSize];

                                // call DLL API function to retrieve the check image in bytes
                                				nStat = MTMICRGetImage(strDeviceName.ToString(), strFrontImageID, imageBuf, ref nFrontImageSize);     
                                				// On a failed fetch FrontImage stays empty while
                                				// FrontImageSize already holds the reported size.
                                				if (nStat == MICR_ST_OK)
                                				{
                                    // save image bytes in a private data member
                                    					FrontImage = imageBuf;
                                				}
                            				}

                            				nResponseLength = 4096;
                            				// Index 2 is the back side; the steps mirror the
                            				// front.
                            				nStat = MTMICRGetIndexValue(m_strDocInfo, "ImageInfo", "ImageSize", 2, strResponse, ref nResponseLength);
                            				strResult = strResponse.ToString();
                            				nBackImageSize = Convert.ToInt32(strResult);
                            
                            				if (nBackImageSize > 0)
                            				{
								nResponseLength = 4096;
								nStat = MTMICRGetIndexValue(m_strDocInfo, "ImageInfo", "ImageURL", 2, strResponse, ref nResponseLength);
                                				strBackImageID = strResponse.ToString();//"MEMORY\n006A"

                                				BackImageSize = nBackImageSize;
                                				byte[] imageBuf = new byte[nBackImageSize];

                                // call DLL API function to retrieve the check image in bytes
                                				nStat = MTMICRGetImage(strDeviceName.ToString(), strBackImageID, imageBuf, ref nBackImageSize);     
                                				if (nStat == MICR_ST_OK)
                                				{
                                   					// save image bytes in a private data member
                                    					BackImage = imageBuf;
                                				}
                            				}
                            				nResponseLength = 4096;
                            				// The raw MICR line is stored as returned, without
                            				// parsing.
                            				nStat = MTMICRGetValue(m_strDocInfo, "DocInfo", "MICRRaw", strResponse, ref nResponseLength);
                            				strResult = strResponse.ToString();
                            				MicrData = strResult;
                        			}
                        			else
                            			{
                            				throw new Exception("Error while scanning check.");
                        			}
                    			}
                    			else
                    			{
                        			throw new Exception("Error while scanning check.");
                    			}
                		}
                		else
                		{
                    			throw new Exception("Error while setting up scanner.");
                		}
            		}
            		else
            		{
                		// An open failure is reported only through IsExcellaReady being false.
                		isExcellaOpen = false;
				IsExcellaReady = isExcellaOpen;
            		}
        		}
        		else
        		{
            			isExcellaOpen = false;
				IsExcellaReady = isExcellaOpen;
        		}
    	}

    	/// <summary>
   	/// Close excella scanner
    	/// </summary>
    	public void CloseExcella()
    	{
        	// Closes the device named by DeviceName from the last successful open.
        	if (isExcellaOpen)
            		MTMICRCloseDevice(DeviceName);
    	}

    	/// <summary>
    	/// Returns MICR.
    	/// </summary>
    	public string GetMICRFromExcella(string port)
    	{
        	// Returns the MICR text from the last scan: null before any scan, empty if a scan
        	// failed after ProcessInit.
        	return MicrData;
    	}

    	/// <summary>
    	/// Read front image from EOSI
    	/// </summary>
    	public string GetFrontImage()
    	{
        	// Base64 of the raw image bytes: 3 bytes give 4 characters, and an empty array gives
        	// an empty string.
        	return Convert.ToBase64String(FrontImage);
    	}

    	/// <summary>
    	/// Returns Front Image Size
    	/// </summary>
   	public int GetFrontImageSize()
    	{
        	// Reports the size read from ImageSize, which can be non-zero even when the image
        	// bytes were not fetched.
        	return FrontImageSize;
    	}

    	/// <summary>
    	/// Read back image from EOSI
    	/// </summary>
    	public string GetBackImage()
    	{
        	return Convert.ToBase64String(BackImage);
    	}

    	/// <summary>
    	/// Returns Back Image Size
    	/// </summary>
    	public int GetBackImageSize()
    	{
        	return BackImageSize;
    		}

    	/// <summary>
    	/// Initialize memebers
    	/// </summary>
    	private void ProcessInit()
    	{
        	// Called after each successful open and before options are built.
        	m_strOptions = "";
        	m_strDocInfo = "";
        	MicrData = "";
        	FrontImage = new byte[0];
        	BackImage = new byte[0];
        	FrontImageSize = 0;
        	BackImageSize = 0;
    	}

    	/// <summary>
    	/// Setup check options
    	/// </summary>
    	private int SetupOptions()
    	{
        	// Each setting is checked at once and the first failure returns -1; on success it
        	// returns the last status, MICR_ST_OK, after storing the built text in m_strOptions.
        	int nStat;
        	int nResponseLength;


        	StringBuilder sResponse = new StringBuilder();
        	sResponse.Capacity = 4096;
        	nResponseLength = 4096;			// Length of the response string
        
        	// use the MTMICRSetValue and MTMICRSetIndexValue to set up options, like HTTP, ENGLISH etc.
        	nStat = MTMICRSetValue(sResponse, "Application", "Transfer", "HTTP", ref nResponseLength);	// Enables HTTP File Server
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetValue(sResponse, "Application", "DocUnits", "ENGLISH", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetValue(sResponse, "ProcessOptions", "DocFeedTimeout", "10000", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetValue(sResponse, "ProcessOptions", "DocFeed", "MANUAL", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	// Number is set to 1 before the index-1 image settings and to 2 before the index-2
        	// settings, so the count covers each index already defined.
        	nStat = MTMICRSetValue(sResponse, "ImageOptions", "Number", "1", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "ImageSide", 1, "FRONT", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "ImageColor", 1, "BW", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "Resolution", 1, "200x200", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "Compression", 1, "GROUP4", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "FileType", 1, "TIF", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetValue(sResponse, "ImageOptions", "Number", "2", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "ImageSide", 2, "BACK", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "ImageColor", 2, "BW", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "Resolution", 2, "200x200", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "Compression", 2, "GROUP4", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	nStat = MTMICRSetIndexValue(sResponse, "ImageOptions", "FileType", 2, "TIF", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	// The MICR read and format settings come last, after both image entries.
        	nStat = MTMICRSetValue(sResponse, "ProcessOptions", "ReadMICR", "E13B", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

       		nStat = MTMICRSetValue(sResponse, "ProcessOptions", "MICRFmtCode", "6200", ref nResponseLength);
        	if (nStat != MICR_ST_OK)
            		return -1;

        	// Saved only when every setting succeeded; otherwise m_strOptions stays empty from
        	// ProcessInit.
        	m_strOptions = sResponse.ToString();
        
        	return nStat;
    	}
	}


    /// <summary>
    /// COM interface id for this interface; InterfaceIsIUnknown makes it a vtable-only interface,
    /// so the order of its methods must stay as declared.
    /// </summary>
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig keeps the int return as the raw HRESULT instead of turning failure codes
        /// into exceptions.
        /// </summary>
        [PreserveSig]
        int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions);

        [PreserveSig]
        int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions);
    }

    /// <summary>
    /// Operations the class implements for all three readers, grouped by device.
    /// </summary>
    public interface IPelreDexReadersAccess
    {
        bool IsIPadAvaialable();
        void Open();
        void Close();
        void Cancel();
        void ReadPin();
        string GetPinReadStatus();
        string GetPin();
        void ReadPan();
        string GetPanReadStatus();
        string GetPan();
        //For Bluetooth
	  void OpenBT90(); //open bluetooth port
        void CloseBT90(); //close bluetooth port
        string GetDataFromBT90(string port); //retrieve data after bluetooth port opened
        bool IsBT90DeviceReady(string port); //determine bluetooth port ready
        string GetAvailablePort(); //Get available COM port
	//For excella
        void OpenExcellaAndProcessCheck();//open excella port, scanning, and retrieve data after port opened
        void CloseExcella();//close excella port
        string GetMICRFromExcella(string port);//get MICR from excella scanner
        string GetFrontImage();//get front image from excella scanner(EOSJ)
        int GetFrontImageSize();//get front image size from excella scanner(EOSJ)
        string GetBackImage();//get back image from excella scanner(EOSJ)
        int GetBackImageSize();//get back image size from excella scanner(EOSJ)
	}
}
