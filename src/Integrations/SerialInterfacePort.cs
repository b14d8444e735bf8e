using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using Seagull.Integrations.Properties;
using System.Security.Permissions;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;


namespace Seagull.Integrations.Integrations
{
	/// <summary>
	/// Represents a serial interface port that the application can connect with as specified 
    /// by a special object
	/// </summary>
	[Serializable]
    [XmlRoot("SerialInterfacePort")]
	public class SerialInterfacePort 
	{
		/// <summary>
        /// Constructor 
		/// </summary>
		public SerialInterfacePort() : base()
		{
            // Enter default values
            this.PortName = "COM1";
            // Defaults are 9600 baud, 8 data bits, no parity, one stop bit and no handshake; all
            // of them pass IsValid apart from the port name, which depends on the machine.
            this.BaudRate = 9600;
            this.DataBits = 8;
            this.Parity = Parity.None;
            this.StopBits = StopBits.One;
            this.Handshake = Handshake.None;
		}

		#region "XML Serialized Public Properties for Generic Serial Port"


        /// <summary>
        /// Gets or sets the port name for this serial port,  
        /// just "COM1", "COM2", "COM3", "COM4", "COM5",... with no colon.
        /// </summary>
        [XmlAttribute]
        public string PortName { get; set; }

        /// <summary>
        /// Gets or sets the baud rate for the serial port.  
        /// Set to 
        /// 9600 for most common applications
        /// 1200 for some older applications 
        /// </summary>
        [XmlAttribute]
        public int BaudRate { get; set; }

        /// <summary>
        /// Gets or sets the number of data bits for the serial port.
        /// Typically 7 or 8.
        /// </summary>
        [XmlAttribute]
        public int DataBits { get; set; }

        /// <summary>
        /// Gets or sets the parity rule enforced on this serial port. Values can be 
        /// Even, Mark, None, Odd, or Space
        /// </summary>
        [XmlAttribute]
        public Parity Parity { get; set; }

        /// <summary>
        /// Gets or sets the number of stop bits for the serial port.
        /// Values can be
        /// None, One, OnePointFive, or Two
        /// </summary>
        [XmlAttribute]
        public StopBits StopBits { get; set; }

        /// <summary>
        /// Gets or sets the handshake protocol for the serial port.
        /// Values can be
        /// None, RequestToSend, RequestToSendXOnXOff or XOnXOff
        /// </summary>
        [XmlAttribute]
        public Handshake Handshake { get; set; }
		#endregion	// XML Serialized Public Properties for Generic Serial Port

		#region "Public Methods"

		/// <summary>
		/// Tests the port setup parameters to make sure they are valid
		/// </summary>
		/// <param name="errorMessage">Returns the error message associated with a false return value</param>
		/// <returns>True if the setup paramenters are valid, False if not</returns>
		public bool IsValid(out string errorMessage)
		{
            //port name must appear as one of the valid ports on this system
            if (!IsValidPortName(PortName))
			{
                // The port name is checked against the ports present on this machine when IsValid
                // runs, so the same settings can fail on another machine or after a device is
                // unplugged.
                errorMessage = String.Format(Resources.Msg_SerialInterfacePort_InvalidPortName, this.PortName);
                return false;
			}

            //baud rate must be one of predefined list of valid baud rates
            if (!SerialInterfacePort.ValidBaudRateList.Contains(this.BaudRate))
            {
                errorMessage = String.Format(Resources.Msg_SerialInterfacePort_InvalidBaudRate, this.BaudRate);
                return false;
            }

            //data bits must be one of predefined list of valid data bits
            if (!SerialInterfacePort.ValidDataBitsList.Contains(this.DataBits))
            {
                errorMessage = String.Format(Resources.Msg_SerialInterfacePort_InvalidDataBits, this.DataBits);
                return false;
            }

            //parity must be a known value as defined by the System.IO.Ports.Parity enum
            int iPar = (int)this.Parity;
            // An enum property can hold any integer, so out-of-range values are caught here; Space
            // is the highest Parity value, giving 0 to 4.
            if ((iPar < 0) || (iPar > (int)Parity.Space))
            {
                errorMessage = String.Format(Resources.Msg_SerialInterfacePort_InvalidParity, this.Parity);
                return false;
            }

            //stop bits must be a known value as defined by the System.IO.Ports.StopBits enum
            int iStop = (int)this.StopBits;
            // Accepts 0 to 3, which covers None, One, Two and OnePointFive.
            if ((iStop < 0) || (iStop > (int)StopBits.OnePointFive))
            {
                errorMessage = String.Format(Resources.Msg_SerialInterfacePort_InvalidStopBits, this.StopBits);
                return false;
            }

            //handshake must be a known value as defined by the System.IO.Ports.Handshake enum
            int iHand = (int)this.Handshake;
            // Accepts 0 to 3, from None through RequestToSendXOnXOff.
            if ((iHand < 0) || (iHand > (int)Handshake.RequestToSendXOnXOff))
            {
                errorMessage = String.Format(Resources.Msg_SerialInterfacePort_InvalidHandshake, this.Handshake);
                return false;
            }


			// Set the error code to nothing and return true
            errorMessage = null;
			return true;
		}

		#region "Static Convenience Methods"

		/// <summary>
		/// Opens a serial port interface by using the parameter values in the Port Config object passed as a parameter
		/// </summary>
		/// <param name="portConfig">Port configuration parameters</param>
        /// <param name="encoding">String encoding</param>
		/// <returns>An open serial port</returns>
        public static SerialPort OpenConnection(SerialInterfacePort portConfig, Encoding encoding)
		{
            // Starts as null so the catch block can tell whether the port object was ever created.
            SerialPort port = null;
            
			try
			{
                // create a new serial port on the configured port
                port = new SerialPort(portConfig.PortName, portConfig.BaudRate, portConfig.Parity, portConfig.DataBits, portConfig.StopBits);

                // configure the remainder of the port info
                port.Handshake = portConfig.Handshake;
                port.Encoding = encoding;
                // Reads and writes throw TimeoutException after 100 ms instead of blocking
                // indefinitely.
                port.ReadTimeout = 100;
                port.WriteTimeout = 100;
                // 1048576 bytes is 1 MB, which lets large bursts of data build up between reads.
                port.ReadBufferSize = 1048576; // 1 MB
                port.WriteBufferSize = 1048576;// 1 MB

                // open it
                port.Open();

            }
            catch(Exception)
            {
                // A port that was created but failed to configure or open is disposed so its
                // handle is not held. The bare throw keeps the original stack trace.
                if (port != null)
                {
                    port.Dispose();
                }
                port = null;
                throw;
            }

			return port;
		}
		#endregion		// Static Convenience Methods

		#endregion		// Public Methods


		#region "Private Methods"
		private bool IsValidPortName(string PortName)
		{
            // null is not valid.
            if (String.IsNullOrEmpty(PortName))
            {
                return false;
            }

            // Fetch all the com port names on this machine and iterate
            // through the array to see if the provided port name is present
            // in the array.  If the name matches case sensitive, return true
            // otherwise return false.
            bool found = false;
            
            // The system is queried on every call. The match is exact and case-sensitive, so
            // "com1" does not match "COM1".
            string [] PortNames  = SerialPort.GetPortNames();
            
            foreach (string str in PortNames) 
            {
                if (str == PortName) 
                {
                    found = true;
                    break;
                }
            }

            return found;
        }
        
	#endregion		// Private Methods

		#region "Fields"
        /// <summary>Serial port baud rates that this class supports
        /// </summary>
        public static List<int> ValidBaudRateList = new List<int>()
		    {110, 300, 600, 1200, 2400, 4800, 9600, 19200, 28800, 38400, 43000, 56000, 57600, 115200, 128000, 230400, 256000, 460800, 921600 };

        /// <summary>Serial port data bits that this class supports
        /// </summary>
        public static List<int> ValidDataBitsList = new List<int>()
	        {5, 6, 7, 8};


		#endregion		// Fields

    }
}
