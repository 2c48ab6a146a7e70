/*
 * Drives a serial-port firmware upload to a modem from a Windows form. Clicking Load hands the
 * file path and port name to a BackgroundWorker. Its DoWork splits the file into checksummed
 * packets in m_parsedData and negotiates command mode at 115200 or 9600 baud. It then checks image
 * files against the reported model, sends the at&u0 to at&u3 commands around the packet stream and
 * waits for the flashing reply. The read helpers all poll the port into the shared m_readString,
 * which callers then search for "OK", "ERROR", "." or message markers. Progress and the outcome
 * return to the UI thread through ProgressChanged and RunWorkerCompleted, which closes the port
 * and re-enables the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using MHCoderLite;
using System.Text.RegularExpressions;

namespace ATFirmwareUpgrade
{
	public partial class frmMain : Form
	{
        /// <summary>
        /// Outgoing frames built by DoWork: one per 256-byte chunk of the file, then a two-byte end
        /// frame; cleared on the UI thread before each run.
        /// </summary>
        List<byte[]> m_parsedData = new List<byte[]>();
        /// <summary>
        /// Single port object shared by the startup scan and the worker; its settings are
        /// overwritten each time either one uses it.
        /// </summary>
        SerialPort m_comport = new SerialPort();
        /// <summary>
        /// Text collected by the most recent read helper; each helper clears it before polling when
        /// the port is open, so callers must inspect it right after the call that filled it.
        /// </summary>
        string m_readString;
        /// <summary>
        /// Guards the one-time port scan in frmMain_Activated; the scan only runs while this is
        /// false.
        /// </summary>
        bool m_loaded = true;
        /// <summary>
        /// Set true only at the very end of a successful DoWork; RunWorkerCompleted uses it to tell
        /// success from a run that stopped without setting e.Result.
        /// </summary>
        bool m_completed = false;
        /// <summary>
        /// Text the device sent between the flash upgrade start and end markers, shown to the user
        /// when m_parseFinalMsg is set.
        /// </summary>
        string m_flashMsg;
        /// <summary>
        /// Chosen during the model/version check: true means the flashing step waits for the
        /// end-marker message instead of a plain OK, and the completion handler shows that message.
        /// </summary>
        bool m_parseFinalMsg = false;
        /// <summary>
        /// Milliseconds slept after each packet; kept in step with the numeric control by its
        /// ValueChanged handler and read from the worker thread.
        /// </summary>
        int m_interPacketDelay = 20;

		public frmMain()
		{
			InitializeComponent();
			
			// Builds the title as "<assembly title> - <version>"; index 0 is taken directly, so
			// the assembly must carry an AssemblyTitleAttribute.
			AssemblyTitleAttribute appTitle = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0] as AssemblyTitleAttribute;
			string appVersion = Application.ProductVersion;
			if (appVersion.EndsWith(".0.0"))
			{
				appVersion = appVersion.Substring(0, appVersion.Length - 4);
			}
            this.Text = string.Format("{0} - {1}", appTitle.Title, appVersion);
		}

        private void frmMain_Load(object sender, EventArgs e)
        {
            // Lists the ports present now; the saved name is restored afterwards even if it is not
            // among them, because setting a ComboBox's Text does not require a matching item.
            foreach (string port in SerialPort.GetPortNames())
            {
                cboPorts.Items.Add(port);
            }

            cboPorts.Text = Properties.Settings.Default.PortName;
            // Assigning Value raises ValueChanged, which copies the saved delay into
            // m_interPacketDelay; a saved value outside the control's 0 to 1000 range makes
            // NumericUpDown throw.
            nudInterPacketDelays.Value = Properties.Settings.Default.InetrPacketDelays;
        }

        private void frmMain_Activated(object sender, EventArgs e)
        {
            // The flag is set before the message box is shown because closing the box reactivates
            // the form and would raise Activated again.
            if (false == m_loaded)
            {
                m_loaded = true;
                MessageBox.Show(this, "Please ensure modem is powered, cable connected, and in command mode running at baudrate of 115200 and 8N1.", "Prerequisite");
                bool modemFound = false;
                slStatus.Text = "Scanning...";
                this.Cursor = Cursors.WaitCursor;
                // Tries each listed port at 115200 8N1 with 500 ms timeouts; the first one whose
                // "AT" gets an "OK" within RequestCommand's default 10 s wait is selected and ends
                // the scan.
                foreach (string port in cboPorts.Items)
                {
                    m_comport.PortName = port;
                    m_comport.BaudRate = 115200;
                    m_comport.DataBits = 8;
                    m_comport.Parity = Parity.None;
                    m_comport.StopBits = StopBits.One;
                    // A port that is already open is closed here and not probed in this pass.
                    if (m_comport.IsOpen)
                    {
                        m_comport.Close();
                    }
                    else
                    {
                        m_comport.WriteTimeout = 500;
                        m_comport.ReadTimeout = 500;
                        try
                        {
                            if (!m_comport.IsOpen)
                            {
                                m_comport.Open();
                                if (RequestCommand("AT", true))
                                {
                                    cboPorts.Text = port;
                                    modemFound = true;
                                    // Leaving the loop through break still runs the finally block,
                                    // so the found port is closed too; only its name is kept in
                                    // cboPorts.
                                    break;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // ignore any exception
                        }
                        finally
                        {
                            if (m_comport.IsOpen)
                            {
                                m_comport.Close();
                            }
                        }
                    }
                }
                this.Cursor = Cursors.Arrow;

                if (false == modemFound)
                {
                    slStatus.Text = "No modem detected";
                }
                else
                {
                    slStatus.Text = "Modem in " + cboPorts.Text;
                }
            }
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Persists the chosen port and delay so frmMain_Load can restore them at the next
            // start.
            Properties.Settings.Default.PortName = cboPorts.Text;
            Properties.Settings.Default.InetrPacketDelays = (int)nudInterPacketDelays.Value;
            Properties.Settings.Default.Save();
        }

        private void btnSelect_Click(object sender, EventArgs e)
        {
            if (ofdFirmware.ShowDialog() == DialogResult.OK)
            {
                txtFirmware.Text = ofdFirmware.FileName;
            }
        }

        private void btnLoad_Click(object sender, EventArgs e)
        {
            // The button text doubles as the state: "Load" starts a run, anything else requests
            // cancellation.
            if ("Load" == btnLoad.Text)
            {
                gbSerial.Enabled = false;
                gbFirmware.Enabled = false;
                m_completed = false;
                m_parsedData.Clear();
                slStatus.Text = "Parsing Begin...";

                List<string> args = new List<string>();
                args.Add(txtFirmware.Text); // clone to local var in case the underlying control changes before completion
                args.Add(cboPorts.Text); // clone to local var in case the underlying control changes before completion
                // The worker receives a two-item list, file path at index 0 and port name at index
                // 1, matching how DoWork unpacks e.Argument.
                bgwLoad.RunWorkerAsync(args);

                btnLoad.Text = "Cancel";
            }
            else
            {
                // Cancellation is only a request; DoWork notices it at its next
                // CancellationPending check. The button stays disabled until RunWorkerCompleted
                // re-enables all controls.
                bgwLoad.CancelAsync();
                gbSerial.Enabled = false;
                gbFirmware.Enabled = false;
                btnLoad.Enabled = false;
                btnLoad.Text = "Load";
            }
        }

        /// <summary>
        /// Tries to switch the modem from data mode to command mode and returns true only if a
        /// following "AT" is answered with "OK" within 250 ms. It can show a login dialog and
        /// throws on a cancelled login or a locked device, so callers wrap it in try/catch.
        /// </summary>
        bool RequestCommandMode()
        {
			bool successful = true;
			int commandLength = 0;
			int i = 0;
			int readStringLength = 0;

			string[] command = new string[256];
            string commandLine = "";
			
			for (i = 0; i < command.Length; i++)
			{
				command[i] = "";
			}

			// Stale bytes are discarded so that the reply read below belongs to this sequence
			// only.
			m_comport.DiscardOutBuffer();
            m_comport.DiscardInBuffer();
            // Three "+" characters are sent 200 ms apart with 1.2 s of silence before and after,
            // the escape pattern the modem must see; shorter pauses would let it treat the
            // characters as ordinary data.
            System.Threading.Thread.Sleep(1200);
            SendData("+");
            System.Threading.Thread.Sleep(200);
            SendData("+");
            System.Threading.Thread.Sleep(200);
            SendData("+");
            System.Threading.Thread.Sleep(1200);

            // This first reply only feeds the prompt loop below; its return value is overwritten
            // by the later AT check.
            successful = Read(250);
            readStringLength = m_readString.Length;
            if (readStringLength > 0)
            {
                // Keeps answering prompts until a reply matches none of them; each answering
                // branch re-reads into m_readString, so a device that keeps prompting keeps the
                // loop going.
                while (readStringLength > 0)
                {
                    // Checked before the failure texts, so a reply containing both a password
                    // prompt and "Attempts left : 0" still opens the login dialog.
                    if (m_readString.IndexOf("Login Password") >= 0)
                    {
                        int indexFound = m_readString.IndexOf("Attempts left :");
                        // Skips the 15-character label and the following space: for "Attempts left
                        // : 3" this takes "3". Only one digit is read.
                        string attemptsLeft = m_readString.Substring(indexFound + 16, 1);
                        frmLogin frmLoginPopup = new frmLogin("Login required, attempts left : " + attemptsLeft);
                        if (DialogResult.OK == frmLoginPopup.ShowDialog())
                        {
                            // The password is sent terminated by a carriage return, and the answer
                            // is read again to decide the next branch.
                            string password = frmLoginPopup.Password + "\r";
                            SendData(password);
                            System.Threading.Thread.Sleep(100);
                            Read(250);
                            readStringLength = m_readString.Length;
                        }
                        else
                        {
                            throw new Exception("Login cancelled.");
                        }
                    }
                    else if (m_readString.IndexOf("***") >= 0)
                    {
                        // A reply containing "***" is answered with a bare carriage return and
                        // then re-read.
                        SendData("\r");
                        System.Threading.Thread.Sleep(100);
                        Read(250);
                        readStringLength = m_readString.Length;
                    }
                    else if (m_readString.IndexOf("Login failed") >= 0 || m_readString.IndexOf("Attempts left : 0") >= 0)
                    {
                        throw new Exception("Device locked, please try again in 10 minutes.");
                    }
                    else
                    {
                        readStringLength = 0;
                    }
                }
            }

            // Builds "AT\r" from the word array, the same way RequestCommand composes its lines.
            commandLine = "";
            commandLength = 0;
            for (i = 0; i < command.Length; i++)
            {
                command[i] = "";
            }
            commandLength = 0;
            command[commandLength++] = "AT";
            command[commandLength++] = "\r";

            for (i = 0; i < commandLength; i++)
            {
                commandLine += command[i];
            }

            SendData(commandLine);
            System.Threading.Thread.Sleep(100);

            successful = Read(250);
            readStringLength = m_readString.Length;
            if (readStringLength <= 0)
                successful = false;
            else
            {
                if (m_readString.IndexOf("OK", 0) < 0)
                    successful = false;
            }

            return successful;
        }

        /// <summary>
        /// Sends "ATA\r" to return the modem to data mode. It reads no reply and always returns
        /// true, so callers pause afterwards instead of checking.
        /// </summary>
        bool RequestDataMode()
		{
			bool successful = true;
			int commandLength = 0;
			int i = 0;

			string[] command = new string[256];
			string commandLine = "";

			commandLine = "";
			commandLength = 0;
			i = 0;
			for (i = 0; i < command.Length; i++)
			{
				command[i] = "";
			}

			commandLength = 0;
			command[commandLength++] = "ATA";
			command[commandLength++] = "\r";

			i = 0;
			for (i = 0; i < commandLength; i++)
			{
				commandLine += command[i];
			}

			SendData(commandLine);

            return successful;
        }


        /// <summary>
        /// Uses a 10 s wait for the reply.
        /// </summary>
        bool RequestCommand(string command, bool waitForOk)
        {
			return RequestCommand(command, waitForOk, 10000);
        }

        /// <summary>
        /// Sends the command followed by a carriage return and pauses 100 ms. When waitForOk is
        /// true, it returns true only if the reply contains "OK" within waitTime ms. With waitForOk
        /// false it returns true without reading, so any reply stays in the input buffer for the
        /// next read.
        /// </summary>
        bool RequestCommand(string command, bool waitForOk, int waitTime)
        {
			bool successful = true;
			int commandLength = 0;
			int i = 0;

			string[] commandWords = new string[256];
			string commandLine = "";

			i = 0;
			for (i = 0; i < commandWords.Length; i++)
			{
				commandWords[i] = "";
			}

			commandLength = 0;
			commandWords[commandLength++] = command;
			commandWords[commandLength++] = "\r";

			i = 0;
			for (i = 0; i < commandLength; i++)
			{
				commandLine += commandWords[i];
			}

			SendData(commandLine);
			System.Threading.Thread.Sleep(100);

            successful = WaitForOk(waitForOk, waitTime);

            return successful;
        }

        /// <summary>
        /// Writes only while the port is open; otherwise the data is dropped without an error, and
        /// the following read simply times out.
        /// </summary>
        void SendData(string command)
        {
            if (m_comport.IsOpen)
            {
                m_comport.Write(command);
            }
        }

        void SendData(byte[] command, int count)
        {
            if (m_comport.IsOpen)
            {
                m_comport.Write(command, 0, count);
            }
        }

        string ReadExisting()
        {
            // Mono's SerialPort.ReadExisting() waits ReadTimeout and throws when nothing has arrived
            return (m_comport.BytesToRead > 0) ? m_comport.ReadExisting() : "";
        }

        /// <summary>
        /// Polls every 10 ms until "OK" appears, the timeout in ms passes, or the worker is asked
        /// to cancel; returns true only when "OK" was seen. Unchecked int subtraction of TickCount
        /// values keeps the elapsed time right across the counter's wrap-around.
        /// </summary>
        bool ReadOk(int timeout)
        {
			bool successful = false;

            int tickCount = Environment.TickCount;
            if (m_comport.IsOpen)
            {
                m_readString = "";
                while (true)
                {
                    string temp = ReadExisting();
                    if (temp.Length > 0)
                    {
                        m_readString += temp;
                        if (m_readString.Contains("OK"))
                        {
                            successful = true;
                            break;
                        }
                    }

                    int readTickCount = Environment.TickCount - tickCount;
                    if ((true == bgwLoad.CancellationPending) || (readTickCount > timeout))
                    {
                        break;
                    }

                    Thread.Sleep(10);
                }
            }
			
            return successful;
        }

        /// <summary>
        /// Polls every 10 ms until "OK" appears or timeout ms pass, and returns true when any text
        /// at all arrived, so callers that need "OK" must search m_readString themselves. It
        /// ignores cancellation. A timeout of 0 stops at the first check after any time has
        /// elapsed, so it only picks up bytes that arrive almost at once.
        /// </summary>
        bool Read(int timeout)
		{
            bool successful = false;

            int tickCount = Environment.TickCount;
			if (m_comport.IsOpen)
			{
                m_readString = "";
				while (true)
                {
                    string temp = ReadExisting();
                    if (temp.Length > 0)
                    {
                        m_readString += temp;
                        if (m_readString.Contains("OK"))
                        {
                            break;
                        }
                    }

                    int readTickCount = Environment.TickCount - tickCount;
                    if (readTickCount > timeout)
					{
						break;
					}

                    Thread.Sleep(10);
				}

                if (m_readString.Length > 0)
                    successful = true;
			}
			
            return(successful);
        }        

        /// <summary>
        /// Waits up to timeout ms for the device's per-packet acknowledgement: "ERROR" anywhere
        /// gives false, otherwise a "." gives true, and a timeout with neither gives false. ERROR
        /// is tested first, so text holding both counts as a failure.
        /// </summary>
        bool WaitForDot(int timeout)
        {
            bool successful = false;

            int tickCount = Environment.TickCount;
            if (m_comport.IsOpen)
            {
                m_readString = "";
                while (true)
                {
                    string temp = ReadExisting();
                    if (temp.Length > 0)
                    {
                        m_readString += temp;
                        if (m_readString.Contains("ERROR") || m_readString.Contains("."))
                        {
                            break;
                        }
                    }

                    int readTickCount = Environment.TickCount - tickCount;
                    if (readTickCount > timeout)
                    {
                        break;
                    }

                    Thread.Sleep(10);
                }

                if (m_readString.Contains("ERROR"))
                {
                    successful = false;
                }
                else if (m_readString.Contains("."))
                {
                    successful = true;
                }
            }

            return (successful);
        }

        bool WaitForOk(bool waitForOk)
        {
            return WaitForOk(waitForOk, 10000);
        }

        /// <summary>
        /// With waitForOk false nothing is read and the result is true; otherwise the reply must
        /// contain "OK".
        /// </summary>
        bool WaitForOk(bool waitForOk, int waitTime)
        {
            bool successful = true;
            if (waitForOk)
            {
                successful = Read(waitTime);

                if (m_readString.Length <= 0)
                    successful = false;
                else
                {
                    if (m_readString.IndexOf("OK", 0) < 0)
                        successful = false;
                }
            }

            return successful;
        }

        /// <summary>
        /// Returns true when "ERROR" was received, so callers negate it to get success; no text, or
        /// text without "ERROR", gives false. Read stops as soon as "OK" arrives, so only the text
        /// up to that point is searched.
        /// </summary>
        bool LookForError(int waitTime)
        {
            bool successful = true;

            successful = Read(waitTime);

            if (m_readString.Length <= 0)
                successful = false;
            else
            {
                if (m_readString.IndexOf("ERROR", 0) < 0)
                    successful = false;
            }

            return successful;
        }

        /// <summary>
        /// Waits up to timeout ms, or until cancellation, for the "$FLASH UPGRADE MSG END$" marker,
        /// and returns true only if it arrived; the whole collected text stays in m_readString for
        /// extracting the message.
        /// </summary>
        bool ReadFlashEnd(int timeout)
        {
			bool successful = false;

			int tickCount = Environment.TickCount;
			if (m_comport.IsOpen)
			{
                m_readString = "";
                while (true)
                {
                    string temp = ReadExisting();
                    if (temp.Length > 0)
                    {
                        m_readString += temp;
                        if (m_readString.Contains("$FLASH UPGRADE MSG END$"))
                        {
                            successful = true;
                            break;
                        }
                    }

                    int readTickCount = Environment.TickCount - tickCount;
                    if ((true == bgwLoad.CancellationPending) || (readTickCount > timeout))
                    {
                        break;
                    }

                    Thread.Sleep(10);
                }
			}
			
            return(successful);
        }

        #region Load

        /// <summary>
        /// Runs on the worker thread. It reports failure by setting e.Result to a message and
        /// returning, cancellation by setting e.Cancel, and success by setting m_completed.
        /// Progress values 1 to 3 and 6 mark setup stages, 4 to 96 the packet upload and 97 to 100
        /// the closing commands; -1 routes text to lblStatus.
        /// </summary>
        private void bgwLoad_DoWork(object sender, DoWorkEventArgs e)
        {
            // Clears lblStatus from a previous run.
            bgwLoad.ReportProgress(-1, "");

            int dataArrayIndex = -1;

            bgwLoad.ReportProgress(1, "Parse Firmware...");
            #region Parse

            // ready parse the input file
            int PACKET_SIZE = 256;
            byte[] packet = new byte[PACKET_SIZE];
            int i;
            int packetIndex;
            int size;
            int packetNumber = 0;
            CRC16 crc = new CRC16();

            List<string> args = e.Argument as List<string>;
            string strFile = args[0];
            string strPort = args[1];

            FileStream fileStream;
            // Any path containing ".img", in the file name or a folder name, is treated as an
            // image and gets the size and hash checks; other files skip them and the model check.
            bool isImageFile = strFile.Contains(".img");
            try
            {
                // open the input file
                fileStream = File.OpenRead(strFile);

                // validate CRC if an image file is given
                if (true == isImageFile)
                {
                    // The file length must equal one of the MAX_DATA_SIZE entries. Its position
                    // becomes dataArrayIndex, which later also selects which device models are
                    // accepted. The loop has no break, so with duplicate entries the last match
                    // wins.
                    for (int n = 0; n < MHCoderLite.MHCoderLite.MAX_DATA_SIZE.Length; n++)
                    {
                        if (fileStream.Length == MHCoderLite.MHCoderLite.MAX_DATA_SIZE[n])
                        {
                            dataArrayIndex = n;
                        }
                    }

                    if (-1 == dataArrayIndex)
                    {
                        e.Result = "File size invalid.\nPlease ensure the file is correct.";
                        fileStream.Close();
                        return;
                    }

                    // The layout taken is data, then a BLOCK_SIZE hash block, then a final
                    // BLOCK_SIZE data block. The buffer receives everything except the hash block,
                    // with the final block placed right after the first part, so the hash is
                    // computed over all other bytes of the file.
                    byte[] data = new byte[MHCoderLite.MHCoderLite.MAX_DATA_SIZE[dataArrayIndex] - MHCoderLite.MHCoderLite.BLOCK_SIZE];
                    fileStream.Read(data, 0, MHCoderLite.MHCoderLite.MAX_DATA_SIZE[dataArrayIndex] - 2 * MHCoderLite.MHCoderLite.BLOCK_SIZE);
                    byte[] hash = new byte[MHCoderLite.MHCoderLite.BLOCK_SIZE];
                    fileStream.Read(hash, 0, MHCoderLite.MHCoderLite.BLOCK_SIZE);
                    fileStream.Read(data, MHCoderLite.MHCoderLite.MAX_DATA_SIZE[dataArrayIndex] - 2 * MHCoderLite.MHCoderLite.BLOCK_SIZE, MHCoderLite.MHCoderLite.BLOCK_SIZE);

                    MD2 md2 = new MD2();
                    byte[] actualHash = md2.ComputeHash(data, data.Length);
                    // The stored hash must match the computed one in every one of its BLOCK_SIZE
                    // bytes.
                    for (int n = 0; n < MHCoderLite.MHCoderLite.BLOCK_SIZE; n++)
                    {
                        if (hash[n] != actualHash[n])
                        {
                            e.Result = "File is corrupted, it failed the hash check.";
                            fileStream.Close();
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers errors while opening or reading the file; the exception message becomes
                // the failure text.
                e.Result = ex.Message;
                return;
            }

            // Rewinds because the hash check moved the stream to its end; packets are cut from the
            // start of the file, with the hash block included.
            fileStream.Position = 0;

            do
            {
                packetIndex = 0;
                for (i = 0; i < PACKET_SIZE; i++) // clear packet
                {
                    // Fills with 0xFF so a short last chunk is padded; the padding is also covered
                    // by the CRC.
                    packet[i] = 0xff;
                }
                // The loop ends on a read of fewer than 256 bytes; a file whose length is an exact
                // multiple of 256 ends instead on the following zero-byte read. Example: a
                // 600-byte file yields chunks of 256, 256 and 88 bytes, numbered 0 to 2, and the
                // last is padded with 168 bytes of 0xFF.
                size = fileStream.Read(packet, 0, PACKET_SIZE);
                if (0 == size)
                {
                    break;
                }

                // Each frame is 262 bytes: two fixed header bytes, the packet number as two bytes
                // with the high byte first, the 256-byte chunk, and the CRC16 of the chunk, high
                // byte first. Packet numbers above 65535 would wrap in the two-byte field.
                byte[] dataArrayInput = new byte[PACKET_SIZE + 6];
                dataArrayInput[packetIndex++] = 0x3A;
                dataArrayInput[packetIndex++] = 0x44;
                dataArrayInput[packetIndex++] = (byte)((packetNumber >> 8) & 0xFF);
                dataArrayInput[packetIndex++] = (byte)(packetNumber & 0xFF);
                Array.Copy(packet, 0, dataArrayInput, packetIndex, PACKET_SIZE);
                packetIndex += PACKET_SIZE;
                // The CRC restarts at zero for every packet, so each frame is checked
                // independently.
                crc.Value = 0x0000;
                for (i = 0; i < PACKET_SIZE; i++)
                {
                    crc.AddValue(packet[i]);
                }
                dataArrayInput[packetIndex++] = (byte)((crc.Value >> 8) & 0xFF);
                dataArrayInput[packetIndex++] = (byte)(crc.Value & 0xFF);

                m_parsedData.Add(dataArrayInput);

                packetNumber++;
            } while (size == PACKET_SIZE);
            fileStream.Close();

            // Two-byte end frame; the upload loop recognises it by its length of 2 and does not
            // wait for a "." after it.
            m_parsedData.Add(new byte[] { 0x3A, 0x45 });

            #endregion End Parse

            if (true == bgwLoad.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            
            bgwLoad.ReportProgress(2, "Open Port...");
            bool successful = false;
            bool commandMode = false;
            bool commandMode9600 = false;

            #region Open Port

            // The port is set to 8N1 at 115200 first; the negotiation below may drop to 9600.
            m_comport.PortName = strPort;
            m_comport.BaudRate = 115200;
            m_comport.DataBits = 8;
            m_comport.Parity = Parity.None;
            m_comport.StopBits = StopBits.One;
            if (m_comport.IsOpen)
            {
                m_comport.Close();
            }
            else
            {
                m_comport.WriteTimeout = 500;
                m_comport.ReadTimeout = 500;

                try
                {
                    if (!m_comport.IsOpen)
                    {
                        m_comport.Open();
                        // successful becomes true only when this call opens the port; it then
                        // gates the model check and every flashing step.
                        successful = true;
                    }
                }
                catch (Exception ex)
                {
                    e.Result = ex.Message;
                    return;
                }
            }

            #endregion

            if (bgwLoad.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            bgwLoad.ReportProgress(3, "Verify Connection at 115200...");
            // The negotiation tries a plain AT at 115200, then an escape at 115200, then a plain
            // AT at 9600, then an escape at 9600. Once command mode is reached at 9600, ats102=1
            // is sent, the modem goes back to data mode, and command mode is re-entered at 115200.
            commandMode = RequestCommand("AT", true, 1000);
            if (false == commandMode)
            {
                if (bgwLoad.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                bgwLoad.ReportProgress(3, "Request Command Mode at 115200...");
                try
                {
                    commandMode = RequestCommandMode();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    e.Cancel = true;
                    return;
                }
            }

            // From here on, commandMode false means 115200 failed, so the port is retried at 9600.
            if (false == commandMode)
            {
                m_comport.BaudRate = 9600;
            }

            if (false == commandMode)
            {
                if (bgwLoad.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                bgwLoad.ReportProgress(3, "Verify Connection at 9600...");
                commandMode9600 = RequestCommand("AT", true, 1000);
            }

            if (false == commandMode)
            {
                if (bgwLoad.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                if (false == commandMode9600)
                {
                    bgwLoad.ReportProgress(3, "Request Command Mode at 9600...");
                    try
                    {
                        commandMode = RequestCommandMode();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        e.Cancel = true;
                        return;
                    }
                }
                else
                {
                    commandMode = true;
                }

                if (commandMode)
                {
                    bgwLoad.ReportProgress(3, "Change baud-rate to 115200...");
                    // Reported as changing the baud rate to 115200; the modem must accept it with
                    // OK before the port follows.
                    commandMode = RequestCommand("ats102=1", true, 1000);
                    if (commandMode)
                    {
                        if (bgwLoad.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        if (commandMode)
                        {
                            bgwLoad.ReportProgress(3, "Request Data Mode...");
                            // The local port changes speed only after ATA and a 500 ms pause. It
                            // then waits 1 s so the modem has switched before the escape sequence
                            // is sent at 115200.
                            RequestDataMode();
                            Thread.Sleep(500);
                            m_comport.BaudRate = 115200;
                            Thread.Sleep(1000);
                        }
                        if (bgwLoad.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        if (commandMode)
                        {
                            bgwLoad.ReportProgress(6, "Request Command Mode at 115200...");
                            try
                            {
                                commandMode = RequestCommandMode();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                }
            }

            // Last fallback when 115200 could not be reached: an escape at 9600. This call is not
            // wrapped in try/catch, so a cancelled-login or locked-device exception ends DoWork
            // and reaches RunWorkerCompleted as e.Error.
            if (false == commandMode)
            {
                bgwLoad.ReportProgress(6, "Request Command Mode at 9600...");
                m_comport.BaudRate = 9600;
                commandMode = RequestCommandMode();
                if (commandMode)
                {
                    DialogResult dr = MessageBox.Show("Do you want to proceed in 9600 (slow)?", "Failed to proceed at 115200", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (DialogResult.No == dr)
                    {
                        commandMode = false;
                        // Declining returns with neither e.Result nor m_completed set, so the
                        // completion handler shows the generic failure message.
                        return;
                    }
                }
            }

            if (false == commandMode)
            {
                e.Result = string.Format("Failed to communicate with the modem on {0}.\nPlease ensure the cable is securely connected between the '{0}' on the computer and the Data Port on the modem, and the modem is set to 8N1 at a baud-rate of 9600 or 1152000.", strPort);
                return;
            }

            // -1 sends this text to lblStatus rather than the progress bar.
            bgwLoad.ReportProgress(-1, string.Format("Connected @ {0}", m_comport.BaudRate));

            bool bThisFwMessageWaitForError = false;
            m_parseFinalMsg = false;

            if (bgwLoad.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            #region Model / FW Check

            if (successful)
            {
                if (isImageFile)
                {
                    bgwLoad.ReportProgress(3, "Query Product Name");
                    successful = RequestCommand("ati1", true);
                    if (successful)
                    {
                        string detectedProductName = "";
                        string displayModelAndVersion = "";
                        // Product names are matched as substrings of the ati1 reply in this order;
                        // a reply with none of them leaves the name empty and ends in the mismatch
                        // error below.
                        if (m_readString.Contains("p900"))
                        {
                            detectedProductName = "p900";
                        }
                        else if (m_readString.Contains("p400"))
                        {
                            detectedProductName = "p400";
                        }
                        else if (m_readString.Contains("NM2460"))
                        {
                            detectedProductName = "NM2460";
                        }
                        else if (m_readString.Contains("p2400"))
                        {
                            detectedProductName = "p2400";
                        }

                        displayModelAndVersion = detectedProductName;

                        #region 900
                        // A p900 reply is accepted only with the size at index 0 of MAX_DATA_SIZE;
                        // its version decides whether the device acknowledges packets and sends a
                        // final message.
                        if (m_readString.Contains("p900") && 0 == dataArrayIndex)
                        {
                            // this model supports flash-range version control
                            bgwLoad.ReportProgress(3, "Query Version");
                            successful = RequestCommand("ati3", true);
                            if (successful)
                            {
                                try
                                {
                                    // Skips the first four characters of the ati3 reply and takes
                                    // the first number. Example: text starting "1.07b" gives 1.07,
                                    // which is at least 1.05, so per-packet "." waits and
                                    // final-message parsing are turned on. The second pattern
                                    // keeps one trailing word character and shows "(v1.07b)". A
                                    // parse failure only sets successful to false.
                                    string version = Regex.Match(m_readString.Substring(4), @"\d+(?:\.\d+)?").Value;
                                    double versionNumber = double.Parse(version, System.Globalization.CultureInfo.InvariantCulture);
                                    if (versionNumber >= 1.05)
                                    {
                                        bThisFwMessageWaitForError = true;
                                        m_parseFinalMsg = true;
                                    }
                                    version = Regex.Match(m_readString.Substring(4), @"\d+(?:\.\d+\w)?").Value;
                                    displayModelAndVersion += string.Format(" (v{0})", version);
                                }
                                catch
                                {
                                    successful = false;
                                }
                            }
                        }
                        #endregion

                        #region 900 / 400
                        else if ((m_readString.Contains("p400") && (1 == dataArrayIndex || 3 == dataArrayIndex || 4 == dataArrayIndex || 6 == dataArrayIndex)) ||
                            (m_readString.Contains("NM2460") && 2 == dataArrayIndex) ||
                            (m_readString.Contains("p2400") && 5 == dataArrayIndex))
                        {
                            // These model and size-index pairs always use per-packet
                            // acknowledgements and the final message; any other combination,
                            // including p900 with another size, is rejected.
                            bThisFwMessageWaitForError = true;
                            m_parseFinalMsg = true;
                        }
                        #endregion
                        else
                        {
                            successful = false;
                            e.Result = string.Format("Filesize '{0}' and Connected Device '{1}' mismatch.", MHCoderLite.MHCoderLite.MAX_DATA_SIZE[dataArrayIndex], detectedProductName);
                            return;
                        }
                        bgwLoad.ReportProgress(-1, string.Format("Connected @ {0} - {1}", m_comport.BaudRate, displayModelAndVersion));
                    }
                }
            }
            #endregion

            if (bgwLoad.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            #region Clear RAM
            if (successful)
            {
                bgwLoad.ReportProgress(3, "Clear RAM...");
                // at&u0 must be answered with OK within 10 s before any data is sent.
                successful = RequestCommand("at&u0", true);
            }
            #endregion

            if (bgwLoad.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            #region Load Firmware
            if (successful)
            {
                bgwLoad.ReportProgress(4, "Loading Firmware...");
                // Sent without waiting, so the upload begins 100 ms after at&u1 whatever the modem
                // answers.
                RequestCommand("at&u1", false);
                int count = 0;
                int percent = 0;
                foreach (byte[] arr in m_parsedData)
                {
                    SendData(arr, arr.Length);
                    if (bThisFwMessageWaitForError)
                    {
                        // Only frames longer than 2 bytes wait for a "."; the end frame does not.
                        // A missing dot within 10 s, or an "ERROR", stops the upload.
                        if (arr.Length > 2)
                        {
                            successful = WaitForDot(10000);
                            if (false == successful)
                            {
                                break;
                            }
                        }
                    }

                    Thread.Sleep(this.m_interPacketDelay);
                    count++;
                    // The percentage runs from 0 to 92 over all frames and is shown as 4 to 96.
                    // Example: with 401 frames, the 5th gives 5*92/401 = 1. Errors are polled only
                    // when this value changes, not after every frame.
                    int createPercent = count * 92 / m_parsedData.Count;
                    if (createPercent != percent)
                    {
                        // A zero timeout only picks up what has already arrived; an "ERROR" there
                        // ends the upload as failed.
                        if (LookForError(0))
                        {
                            successful = false;
                            break;
                        }
                        else
                        {
                            percent = createPercent;
                            bgwLoad.ReportProgress(4 + percent, "Loading Firmware...");
                        }
                    }

                    if (true == bgwLoad.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
            #endregion

            #region Check for error
            if (successful)
            {
                // Gives the modem 500 ms to report a late error; any "ERROR" in the following 500
                // ms fails the run.
                Thread.Sleep(500);
                successful = !LookForError(500);
            }
            #endregion

            if (bgwLoad.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            #region Pre-Arm
            if (successful)
            {
                bgwLoad.ReportProgress(97, "Pre-arm...");
                // at&u2 and then at&u3 must each be answered with OK within 10 s.
                successful = RequestCommand("at&u2", true);
            }
            #endregion

            if (bgwLoad.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            #region CRC Check
            if (successful)
            {
                bgwLoad.ReportProgress(98, "CRC Check...");
                successful = RequestCommand("at&u3", true);
            } 
            #endregion

			if (bgwLoad.CancellationPending)
			{
				e.Cancel = true;
				return;
			}

			#region Flashing (Wait for OK)
			if (successful) 
			{
				bgwLoad.ReportProgress(99,"Flashing...DO NOT TURN OFF POWER...");
                // Waits up to 60 s: for a plain OK on older devices and non-image files, or for
                // the end marker when m_parseFinalMsg is set.
                if (false == m_parseFinalMsg)
                {
                    successful = ReadOk(60000);
                }
                else
                {
                    successful = ReadFlashEnd(60000);
                    if (successful)
                    {
                        m_flashMsg = null;
                        int idxStart = m_readString.IndexOf("$FLASH UPGRADE MSG START$");
                        // 25 is the length of "$FLASH UPGRADE MSG START$", so the extracted text
                        // starts right after the start marker and stops before the end marker.
                        idxStart += 25;
                        int idxEnd = m_readString.IndexOf("$FLASH UPGRADE MSG END$");
                        m_flashMsg = m_readString.Substring(idxStart, idxEnd - idxStart);
                    }
                }

			    if (bgwLoad.CancellationPending)
			    {
				    e.Cancel = true;
				    return;
			    }
			}
            #endregion

			if (successful)
			{
				// Fills the progress bar; m_completed is the flag that RunWorkerCompleted treats
				// as success.
				bgwLoad.ReportProgress(100,string.Empty);

                m_completed = true;
			}
        }

        /// <summary>
        /// Runs on the UI thread. -1 updates only lblStatus; every other value sets the
        /// status-strip progress bar and text, so values must stay within the bar's range.
        /// </summary>
        private void bgwLoad_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Console.WriteLine(e.UserState);
            if (-1 == e.ProgressPercentage)
            {
                lblStatus.Text = (string)e.UserState;
            }
            else
            {
                pbStatus.Value = e.ProgressPercentage;
                slStatus.Text = (string)e.UserState;
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends in any way; it always closes the port and
        /// restores the controls.
        /// </summary>
        private void bgwLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (m_comport.IsOpen)
            {
                m_comport.Close();
                Console.WriteLine("Port Closed");
            }

            // The order matters: Result may only be read when the run was not cancelled and raised
            // no exception, since RunWorkerCompletedEventArgs.Result throws in those cases.
            if (e.Cancelled)
            {
                slStatus.Text = "Load Firmware Cancelled";
                pbStatus.Value = 0;
            }
            else if (null != e.Error)
            {
                slStatus.Text = "Load Firmware FAILED";
                MessageBox.Show(this, e.Error.Message, "Load Firmware FAILED");
            }
            else if (null != e.Result)
            {
				// Any non-null Result is a failure message set by DoWork.
				slStatus.Text = "Load Firmware FAILED";
				MessageBox.Show(this, (string)e.Result, "Load Firmware FAILED");
            }
            else if (m_completed)
            {
                // When the device sent a final message, that text is shown instead of the success
                // status line.
                if (m_parseFinalMsg == true)
				{
					MessageBox.Show(this, m_flashMsg, "Load Firmware");
				}
                else
                {
                    slStatus.Text = "Load Firmware Succeeded";
                    lblStatus.Text = "";
                }
            }
            else
            {
                slStatus.Text = "Load Firmware FAILED";
                MessageBox.Show(this, "Load Firmware FAILED.", "Load Firmware FAILED");
            }

            gbSerial.Enabled = true;
            gbFirmware.Enabled = true;
            btnLoad.Enabled = true;
            btnLoad.Text = "Load";
        }

        #endregion

        /// <summary>
        /// Keeps the worker's delay in step with the control; a change takes effect at the next
        /// packet, even during an upload.
        /// </summary>
        private void nudInterPacketDelays_ValueChanged(object sender, EventArgs e)
        {
            m_interPacketDelay = (int)nudInterPacketDelays.Value;
        }
	}
}
