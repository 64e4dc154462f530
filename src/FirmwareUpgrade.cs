/*
 * Uploads a firmware file to a device over a serial port. The user picks a file and a COM port,
 * and the port list is rebuilt on each drop-down from the configured device instance ID prefixes,
 * or from all serial ports if that lookup fails. Program opens the file and the port on the UI
 * thread, checks the bootloader with a "fwbootload" handshake, then starts a worker thread that
 * erases the device, streams the file in chunks, waits for a '|' byte and sends '*'. The worker
 * and the form share the stream and port fields, and the worker updates the UI through marshalled
 * callbacks. Errors appear as message boxes that join the messages of nested exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.IO.Ports;
using System.ComponentModel;
using System.Text;
using System.Drawing;

namespace Pololu.FirmwareUpgrade
{
    public class FirmwareUpgrade : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Uses a 5000 ms read timeout and a 1000 ms write timeout, both set in
        /// InitializeComponent. The click handler opens it, and the worker or an error path closes
        /// it; FormClosed closes it again.
        /// </summary>
        private System.IO.Ports.SerialPort serialPort;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.Button programButton;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox fileTextbox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox comCBox;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button browseButton;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.Label progressLabel;

        /// <summary>
        /// The firmware file, opened in programButton_Click and read to its end by the worker,
        /// which tracks progress through Position and Length.
        /// </summary>
        System.IO.Stream myStream;
        Thread downloadFileThread;

        string productName;
        /// <summary>
        /// Each prefix is passed to Usb.getPortNames when the port combo box drops down.
        /// </summary>
        IList<string> bootloaderDeviceInstanceIdPrefixes;

        /// <summary>
        /// Makes the port-lookup error box appear only once per form, although the fallback
        /// enumeration still runs on every failure.
        /// </summary>
        bool alreadyDisplayedErrorFindingBootloaderPortNames = false;

        /// <summary>
        ///使用中のリソースをすべてクリーンアップします。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        ///デザイナ サポートに必要なメソッドです。このメソッドの内容を
        ///コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FirmwareUpgrade));
            this.serialPort = new System.IO.Ports.SerialPort(this.components);
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.programButton = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.fileTextbox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.comCBox = new System.Windows.Forms.ComboBox();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.browseButton = new System.Windows.Forms.Button();
            this.statusLabel = new System.Windows.Forms.Label();
            this.progressLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // serialPort
            // 
            this.serialPort.ReadTimeout = 5000;
            this.serialPort.WriteTimeout = 1000;
            // 
            // openFileDialog
            // 
            this.openFileDialog.Filter = "Firmware files (*.pgm)|*.pgm|All files (*.*)|*.*";
            this.openFileDialog.RestoreDirectory = true;
            this.openFileDialog.Title = "Select a firmware file to upload";
            // 
            // programButton
            // 
            this.programButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.programButton.Enabled = false;
            this.programButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.programButton.Location = new System.Drawing.Point(442, 87);
            this.programButton.Name = "programButton";
            this.programButton.Size = new System.Drawing.Size(70, 23);
            this.programButton.TabIndex = 21;
            this.programButton.Text = "Program";
            this.programButton.UseVisualStyleBackColor = true;
            this.programButton.Click += new System.EventHandler(this.programButton_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.label4.Location = new System.Drawing.Point(12, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(68, 13);
            this.label4.TabIndex = 20;
            this.label4.Text = "Firmware file:";
            // 
            // fileTextbox
            // 
            this.fileTextbox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.fileTextbox.Location = new System.Drawing.Point(86, 6);
            this.fileTextbox.Name = "fileTextbox";
            this.fileTextbox.Size = new System.Drawing.Size(350, 20);
            this.fileTextbox.TabIndex = 19;
            this.fileTextbox.TextChanged += new System.EventHandler(this.fileTextbox_TextChanged);
            this.fileTextbox.Click += new System.EventHandler(this.fileTextbox_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.label3.Location = new System.Drawing.Point(13, 37);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(56, 13);
            this.label3.TabIndex = 18;
            this.label3.Text = "COM Port:";
            // 
            // comCBox
            // 
            this.comCBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comCBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.comCBox.FormattingEnabled = true;
            this.comCBox.Location = new System.Drawing.Point(86, 32);
            this.comCBox.Name = "comCBox";
            this.comCBox.Size = new System.Drawing.Size(82, 21);
            this.comCBox.TabIndex = 17;
            this.comCBox.DropDown += new System.EventHandler(this.comCBox_DropDown);
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.progressBar.Location = new System.Drawing.Point(17, 87);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(419, 23);
            this.progressBar.TabIndex = 16;
            this.progressBar.Visible = false;
            // 
            // browseButton
            // 
            this.browseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.browseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseButton.Location = new System.Drawing.Point(442, 4);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(70, 23);
            this.browseButton.TabIndex = 14;
            this.browseButton.Text = "Browse...";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            // 
            // statusLabel
            // 
            this.statusLabel.AutoSize = true;
            this.statusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.statusLabel.Location = new System.Drawing.Point(185, 37);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(72, 13);
            this.statusLabel.TabIndex = 22;
            this.statusLabel.Text = "statusLabel";
            this.statusLabel.Visible = false;
            // 
            // progressLabel
            // 
            this.progressLabel.AutoSize = true;
            this.progressLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.progressLabel.Location = new System.Drawing.Point(117, 71);
            this.progressLabel.Name = "progressLabel";
            this.progressLabel.Size = new System.Drawing.Size(94, 13);
            this.progressLabel.TabIndex = 23;
            this.progressLabel.Text = "  progressLabel";
            this.progressLabel.Visible = false;
            // 
            // FirmwareUpgrade
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(521, 122);
            this.Controls.Add(this.progressLabel);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.programButton);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.fileTextbox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comCBox);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.browseButton);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(1000, 158);
            this.MinimumSize = new System.Drawing.Size(473, 158);
            this.Name = "FirmwareUpgrade";
            this.Text = "Firmware Upgrade";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FirmwareUpgrade_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Both fields are only read later: productName appears in status text and error messages,
        /// and the prefixes are used in comCBox_DropDown.
        /// </summary>
        public FirmwareUpgrade(string productName, IList<string> bootloaderDeviceInstanceIdPrefixes)
        {
            this.productName = productName;
            this.bootloaderDeviceInstanceIdPrefixes = bootloaderDeviceInstanceIdPrefixes;
            InitializeComponent();
        }

        /// <summary>
        /// Swallows any exception from closing, so closing the form mid-upload, or after the worker
        /// has already cleaned up, shows no error.
        /// </summary>
        void FirmwareUpgrade_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (myStream != null)
            {
                try
                {
                    myStream.Close();
                }
                catch { }
            }

            if (serialPort != null)
            {
                try
                {
                    serialPort.Close();
                }
                catch { }
            }
        }

        #region Callbacks
        private delegate void closeFormCallback();
        /// <summary>
        /// Called from the worker after a successful upload. Invoke blocks the worker until Close
        /// has run on the UI thread. Exceptions are ignored, for example when the form is already
        /// gone.
        /// </summary>
        private void closeForm()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    closeFormCallback d = new closeFormCallback(closeForm);
                    this.Invoke(d);
                }
                else
                {
                    Close();
                }
            }
            catch { }
        }

        private delegate void setStatusTextCallback(string str, Color color);
        /// <summary>
        /// Called from both threads. An empty string clears the text, but the label stays visible.
        /// </summary>
        private void setStatusText(string str, Color color)
        {
            try
            {
                if (statusLabel.InvokeRequired)
                {
                    setStatusTextCallback d = new setStatusTextCallback(setStatusText);
                    this.Invoke(d, new object[] { str, color });
                }
                else
                {
                    statusLabel.Text = str;
                    statusLabel.ForeColor = color;
                    statusLabel.Visible = true;
                }
            }
            catch { }
        }

        private delegate void setProgressCallback(long bytesRead, long length);
        private void setProgress(long bytesRead, long length)
        {
            try
            {
                if (progressBar.InvokeRequired)
                {
                    setProgressCallback d = new setProgressCallback(setProgress);
                    this.Invoke(d, new object[] { bytesRead, length });
                }
                else
                {
                    progressLabel.Text = bytesRead + " / " + length + " bytes";
                    // Integer percentage of bytes sent. For example, 999 of 10000 gives 99900 /
                    // 10000 = 9. This is never called for an empty file, because the upload loop
                    // does not run.
                    progressBar.Value = (int)(100 * bytesRead / length);
                    progressLabel.Visible = true;
                }
            }
            catch { }
        }

        private delegate void enableButtonsCallback();
        /// <summary>
        /// Lets the worker restore the controls after a failed upload. A successful upload closes
        /// the form instead.
        /// </summary>
        private void enableButtons()
        {
            try
            {
                if (browseButton.InvokeRequired)
                {
                    enableButtonsCallback d = new enableButtonsCallback(enableButtons);
                    this.Invoke(d);
                }
                else
                {
                    browseButton.Enabled = true;
                    fileTextbox.Enabled = true;
                    programButton.Enabled = true;
                }
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Runs on the worker thread once the handshake has succeeded. The order is: send 's' and
        /// expect 'S' back, send the whole file, wait for '|', then send '*'. Any exception is
        /// reported, and the stream and port are closed.
        /// </summary>
        private void downloadPgmFile()
        {
            byte[] buffer = new byte[1000];
            int bytesRead = 0;

            try
            {
                // Erase the device's firmware so that our programming does not
                // complete until we know that the entire flash is blank.
                setStatusText("Erasing existing " + productName + " firmware...", SystemColors.ControlText);
                try
                {
                    serialPort.Write("s");
                }
                catch (Exception e)
                {
                    throw new Exception("An error occurred while commanding the device to erase its existing firmware.", e);
                }
                int erase_response;
                try
                {
                    erase_response = serialPort.ReadByte();
                }
                catch (Exception e)
                {
                    throw new Exception("An error occurred while waiting for the device to erase its existing firmware.", e);
                }

                // The message prints both values as numbers. A missing reply does not reach this
                // check, because ReadByte throws a TimeoutException after 5 seconds.
                if (erase_response != 'S')
                    throw new Exception("There was error erasing the old firmware.  Expected response " + (byte)'S' + " from device but received response " + erase_response + ".");

                setStatusText("Uploading new firmware to " + productName + "...", SystemColors.ControlText);

                // Sends the file in chunks of at most 1000 bytes. A 2500-byte file goes out as
                // 1000, 1000 and 500 bytes, with a progress update after each chunk.
                while (myStream.Position < myStream.Length)
                {
                    // Drops any bytes the device sent while the previous chunk was uploading. Only
                    // bytes that arrive after the last chunk are checked for the '|' notification.
                    serialPort.DiscardInBuffer();

                    bytesRead = myStream.Read(buffer, 0, (int)Math.Min(buffer.Length, myStream.Length - myStream.Position));

                    serialPort.Write(buffer, 0, bytesRead);

                    setProgress(myStream.Position, myStream.Length);
                    // Yields the rest of the time slice between chunks.
                    Thread.Sleep(0);
                }

                // Wait until the characters shift out and our bootloader responds
                Thread.Sleep(100);

                // First check to see if the response is already there (hopefully this
                // avoids the serial timeout).
                bytesRead = serialPort.Read(buffer, 0, serialPort.BytesToRead);
                // Done if the bytes already buffered end in '|'. Otherwise, one more byte is read,
                // waiting up to the read timeout, and it must be '|'.
                if (bytesRead == 0 || buffer[bytesRead - 1] != '|')
                {
                    // that's bad, that should've been the upload complete notification
                    if (serialPort.ReadByte() != '|')
                        throw new Exception("Expected to receive the '|' character, but did not.");
                }

                setStatusText("Download completed successfully.", SystemColors.ControlText);

                // reset the device so the user's application runs
                serialPort.Write("*");

                Thread.Sleep(200); // wait for the device to reset before we close the connection

                // cleanup
                try { myStream.Close(); }
                catch { } // don't make these grievous
                try { serialPort.Close(); }
                catch { }

                // Success ends the dialog. The return skips the failure cleanup and enableButtons
                // below.
                closeForm();
                return;
            }
            catch (Exception e)
            {
                // Catches timeouts, port errors and the protocol exceptions thrown above. The
                // message box shows the broad sentence followed by each cause.
                setStatusText("Error loading the " + productName + " file.", Color.Red);
                displayException(e, "There was an error loading the " + productName + " file.");
            }

            // cleanup
            try { myStream.Close(); }
            catch { } // don't make these grievous
            try { serialPort.Close(); }
            catch { }

            // Re-enables the controls so the user can try again; the progress bar stays visible.
            enableButtons();
        }//end downloadPgmFile

        /// <summary>
        /// Steps run in order: confirm, open the file, open the port, handshake, start the worker.
        /// Each failure closes whatever is already open and returns, so no worker starts.
        /// </summary>
        private void programButton_Click(object sender, EventArgs e)
        {
            // 1) Warn the user                      
            if (MessageBox.Show("This will completely erase your device's existing\n" +
                            "firmware before attempting to upload the selected file.\n" +
                            "Are you sure you want to proceed?", "Firmware Upgrade",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
            {
                return;
            }

            // 2) Open the file the user selected
            openFileDialog.FileName = fileTextbox.Text;
            try
            {
                // OpenFile opens the path in FileName read-only, so a path typed into the text box
                // works as well as one picked with Browse.
                myStream = openFileDialog.OpenFile();
            }
            catch (Exception ex)
            {
                setStatusText("Could not open the selected file.", Color.Red);
                displayException(ex, "There was an error opening the selected file.");
                return;
            }

            // 3) Talk to the device in bootloader mode
            setStatusText("Connecting to " + productName + " bootloader...", SystemColors.ControlText);
            // The button is enabled only when SelectedIndex >= 0, so an item is selected here.
            serialPort.PortName = (string)comCBox.SelectedItem;

            try
            {
                serialPort.Open();
            }
            catch (Exception ex)
            {
                setStatusText("Could not open serial port connection.", Color.Red);
                displayException(ex, "There was an error opening the serial port connection.");
                myStream.Close();
                return;
            }

            try
            {
                // The "fwbootload" string tells the firmware running on the
                // device to go into bootloader mode.  It should then
                // reply with the same string except with uppercase letters.

                byte[] receiveBuffer = new byte[32]; // this must be larger than the "fwbootload" string
                string sendString = "fwbootload";

                serialPort.Write(sendString);

                int bytesRead = 0;
                do
                {
                    // One Read may return fewer bytes than asked, so reads repeat until ten bytes
                    // have arrived. Each read asks only for the bytes still missing, so later
                    // bytes stay in the port buffer. A silent device raises a TimeoutException
                    // after 5 seconds.
                    bytesRead += serialPort.Read(receiveBuffer, bytesRead, sendString.Length - bytesRead);
                }
                while (bytesRead < sendString.Length);

                for (int i = 0; i < sendString.Length; i++)
                {
                    // Expects the reply "FWBOOTLOAD". The message shows the received byte as a
                    // number beside the expected character.
                    if (receiveBuffer[i] != char.ToUpperInvariant(sendString[i]))
                        throw new Exception("Character " + i + " is '" + receiveBuffer[i] + "'; expected '" + char.ToUpperInvariant(sendString[i]) + "'.");
                }
            }
            catch (TimeoutException ex)
            {
                // Timeouts are caught on their own so the user gets a clearer message. Other
                // handshake errors show their own message text.
                setStatusText("Timed out trying to talk to bootloader.", Color.Red);
                displayException(ex, "There was a serial timeout while trying to talk to the bootloader.");
                myStream.Close();
                serialPort.Close();
                // This runs on the UI thread, so the controls are set directly rather than through
                // enableButtons.
                browseButton.Enabled = true;
                fileTextbox.Enabled = true;
                programButton.Enabled = true;
                return;
            }
            catch (Exception ex)
            {
                setStatusText(ex.Message, Color.Red);
                displayException(ex);
                myStream.Close();
                serialPort.Close();
                browseButton.Enabled = true;
                fileTextbox.Enabled = true;
                programButton.Enabled = true;
                return;
            }

            setStatusText("Connected to " + productName + " bootloader.", SystemColors.ControlText);

            // 4) Download the file

            try
            {
                // Controls are disabled before the worker starts so a second upload cannot begin.
                // Only a failed worker re-enables them.
                browseButton.Enabled = false;
                fileTextbox.Enabled = false;
                programButton.Enabled = false;
                progressBar.Visible = true;

                downloadFileThread = new Thread(new ThreadStart(downloadPgmFile));

                downloadFileThread.Start();
            }
            catch (Exception ex)
            {
                setStatusText("Problem starting stream-reading thread.", Color.Red);
                displayException(ex, "There was a problem starting the stream-reading thread.");
                myStream.Close();
                serialPort.Close();
                browseButton.Enabled = true;
                fileTextbox.Enabled = true;
                programButton.Enabled = true;
                return;
            }
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Setting Text fires TextChanged, which updates the Program button and clears the
                // status.
                fileTextbox.Text = openFileDialog.FileName;
            }
        }

        private void fileTextbox_TextChanged(object sender, EventArgs e)
        {
            // Clearing the status hides stale errors once the file changes. This is also wired to
            // Click. Program needs both a port and a file name.
            programButton.Enabled = (comCBox.SelectedIndex >= 0 && fileTextbox.Text.Length > 0);
            setStatusText("", SystemColors.ControlText);
        }

        private void comCBox_DropDown(object sender, EventArgs e)
        {
            // Rebuilt on every drop-down. Clearing drops the previous selection, and the first
            // item is selected again below.
            comCBox.Items.Clear();

			try
			{
                // Try to find COM ports based on the device instance ID prefixes.
                foreach (string deviceInstanceIdPrefix in bootloaderDeviceInstanceIdPrefixes)
                {
                    // An exception from any prefix jumps to the fallback. Names added for earlier
                    // prefixes stay in the list alongside the standard port names.
                    IList<string> portNames = Pololu.UsbWrapper.Usb.getPortNames(deviceInstanceIdPrefix);
                    foreach (string portName in portNames)
                    {
                        comCBox.Items.Add(portName);
                    }
                }
			}
            catch (Exception ex)
            {
                if (!alreadyDisplayedErrorFindingBootloaderPortNames)
                {
                    displayException(ex, "There was an error finding the possible port names of the bootloader.");
                    alreadyDisplayedErrorFindingBootloaderPortNames = true;
                }

                // Fall back on the standard serial port enumeration method.
                comCBox.Items.AddRange(SerialPort.GetPortNames());
            }

            // Sorting is by string, so "COM10" comes before "COM3".
            comCBox.Sorted = true;

            if (comCBox.Items.Count > 0)
                comCBox.SelectedIndex = 0;
            // Disables Program when no port was found or no file name has been entered.
            programButton.Enabled = comCBox.SelectedIndex >= 0 && fileTextbox.Text.Length > 0;
        }

        public static void displayException(string broadErrorSentence)
        {
            displayException(new Exception(broadErrorSentence));
        }

        /// <summary>
        /// Wraps the cause as the inner exception, so the box shows the broad sentence first and
        /// then each cause in turn.
        /// </summary>
        public static void displayException(Exception exception, string broadErrorSentence)
        {
            displayException(new Exception(broadErrorSentence, exception));
        }

        public static void displayException(Exception exception)
        {
            MessageBox.Show(convertExceptionToString(exception), "Firmware Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Walks the InnerException chain and appends each message, plus the native code in hex for
        /// Win32Exception. For example, code 31 appends "Error code 0x1f.". The trailing spaces are
        /// trimmed at the end.
        /// </summary>
        public static string convertExceptionToString(Exception exception)
        {
            StringBuilder builder = new StringBuilder();

            do
            {
                builder.Append(exception.Message + "  ");
                
                if (exception is Win32Exception)
                {
                    Win32Exception win32Exception = (Win32Exception)exception;
                    builder.Append("Error code 0x" + win32Exception.NativeErrorCode.ToString("x") + ".  ");
                }
                
                exception = exception.InnerException;
            }
            while (exception != null);

            return builder.ToString().Trim();
        }
    }
}
