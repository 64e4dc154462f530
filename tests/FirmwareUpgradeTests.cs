/*
 * Runs the firmware upgrade dialog end to end under xUnit. Each test builds a fresh dialog and
 * shows it with Application.Run, then performs its actions from a BeginInvoke queued at Shown.
 * Meanwhile a 50 ms WinForms timer answers every other open form and closes the dialog once a
 * finishing condition holds. The port list comes from usb.txt in a per-test temp folder named by
 * USB_DEVICES, and the Python bootloader script started by StartDevice writes its port there and
 * prints what it received. Assertions run after Application.Run returns, on values captured inside
 * the callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the open forms and the USB_DEVICES variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pololu.FirmwareUpgrade.Tests
{
    /// <summary>
    /// Drives the dialog through its own controls, as a person would. Message boxes and the file
    /// dialog are answered as they appear in Application.OpenForms. The device is the stand-in in
    /// stubs/ on a pseudo-terminal, which this process opens with stubs/ptyioctl.so preloaded.
    /// </summary>
    public class FirmwareUpgradeTests : IDisposable
    {
        const string Prefix = @"USB\VID_1234&PID_5678";
        /// <summary>
        /// Climbs four folders from the test binary's folder, so it depends on the build output
        /// staying four levels below the project root.
        /// </summary>
        static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs");

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own usb.txt, image.bin and
        /// firmware.pgm, all removed by Dispose.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// HashSet.Add returns false for a form seen before, so a box still visible on the next
        /// tick is not answered twice, which would click again and count an error box twice.
        /// </summary>
        readonly HashSet<Form> answered = new HashSet<Form>();
        /// <summary>
        /// Filled on the process's output thread, so writes and the final read lock the list
        /// itself.
        /// </summary>
        readonly List<string> deviceOutput = new List<string>();
        Process device;
        /// <summary>
        /// The button text pressed on any box that has a Yes button.
        /// </summary>
        string confirmAnswer = "Yes";
        string chosenFile;
        /// <summary>
        /// Incremented with Interlocked because Answer runs through each box's BeginInvoke.
        /// </summary>
        int errorBoxes;

        FirmwareUpgrade dialog;
        TextBox fileBox;
        ComboBox portBox;
        Button browseButton, programButton;
        Label statusLabel;
        ProgressBar progressBar;

        string UsbDevices { get { return Path.Combine(folder, "usb.txt"); } }
        string Image { get { return Path.Combine(folder, "image.bin"); } }

        public FirmwareUpgradeTests()
        {
            Directory.CreateDirectory(folder);
            // An empty file lets the port search succeed with no matches until a test writes to
            // it; without the file, ReadAllLines in Usb.getPortNames would throw.
            File.WriteAllText(UsbDevices, "");
            Environment.SetEnvironmentVariable("USB_DEVICES", UsbDevices);
        }

        public void Dispose()
        {
            // device is null when the test never started it, and already exited after StopDevice.
            if (device != null && !device.HasExited)
                device.Kill();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OpensWithTheIconFromItsResources()
        {
            Open(Prefix);
            bool shown = false;
            Run(() => shown = dialog.Visible);
            Assert.True(shown);
            Assert.Equal(new Size(32, 32), dialog.Icon.Size); // the placeholder; Mono's own is 16x16
        }

        [Fact]
        public void BrowsePutsTheChosenFileInTheFileBoxAndClearsTheStatus()
        {
            Open(Prefix);
            // /dev/ttyNONE can be listed and selected but not opened.
            File.WriteAllText(UsbDevices, Prefix + @"\1 /dev/ttyNONE");
            chosenFile = WriteFirmware(10);
            string failedStatus = null;
            bool programEnabledWithoutFile = true;
            Run(() =>
            {
                // DropDown fills the list and selects its only port, so clearing the file box
                // checks that Program needs a file as well as a port.
                DropDown();
                fileBox.Text = chosenFile;
                fileBox.Text = "";
                programEnabledWithoutFile = programButton.Enabled;
                // The failed attempt leaves an error status that the later Browse must clear; its
                // error box is answered by the timer.
                StartProgramming(Path.Combine(folder, "missing.pgm"));
                failedStatus = statusLabel.Text;
                // Answer types chosenFile into the file dialog and presses Open.
                browseButton.PerformClick();
            });
            Assert.False(programEnabledWithoutFile); // a port is selected, but the file box is empty
            Assert.Equal("Could not open the selected file.", failedStatus);
            Assert.Equal(chosenFile, fileBox.Text);
            Assert.Equal("", statusLabel.Text);
        }

        [Fact]
        public void PortListShowsTheMatchingDevicesSortedWithTheFirstSelected()
        {
            // The prefixes are given out of order; /dev/ttyC matches neither and must be left out,
            // and the rest must come back sorted by name.
            Open(@"USB\VID_1234&PID_0002", @"USB\VID_1234&PID_0001");
            File.WriteAllLines(UsbDevices, new[] {
                @"USB\VID_1234&PID_0002\7 /dev/ttyB",
                @"USB\VID_9999&PID_0001\1 /dev/ttyC",
                @"USB\VID_1234&PID_0001\3 /dev/ttyA" });
            Run(DropDown);
            Assert.Equal(new[] { "/dev/ttyA", "/dev/ttyB" }, portBox.Items.Cast<string>());
            Assert.Equal(0, portBox.SelectedIndex);
        }

        [Fact]
        public void FailedPortSearchShowsOneErrorBoxAndEverySerialPort()
        {
            Open(Prefix);
            // A missing file makes ReadAllLines throw, so the port search fails; dropping down
            // twice checks that the error box appears once while the list falls back to every
            // serial port.
            Environment.SetEnvironmentVariable("USB_DEVICES", Path.Combine(folder, "missing.txt"));
            Run(() => { DropDown(); DropDown(); });
            Assert.Equal(1, errorBoxes);
            Assert.NotEmpty(portBox.Items);
            // Both sides are sorted because the test does not check the fallback order.
            Assert.Equal(SerialPort.GetPortNames().OrderBy(name => name), portBox.Items.Cast<string>().OrderBy(name => name));
        }

        [Fact]
        public void ErrorTextJoinsTheChainWithTheWin32Code()
        {
            // The expected text joins the three messages with two spaces and appends the Win32
            // code in hex, so 5 becomes "0x5".
            Exception exception = new Exception("Broad.", new Exception("Middle.", new Win32Exception(5, "Access is denied.")));
            Assert.Equal("Broad.  Middle.  Access is denied.  Error code 0x5.", FirmwareUpgrade.convertExceptionToString(exception));
        }

        [Fact]
        public void ProgramUploadsTheFileResetsTheDeviceAndCloses()
        {
            Open(Prefix);
            StartDevice(3500);
            string file = WriteFirmware(3500);
            // A finishing condition that never holds means Run never closes the dialog, so the
            // test passes only if the dialog closes itself within 30 s.
            Run(() => StartProgramming(file), () => false); // only the dialog itself closes it
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Image));
            // StopDevice has already dropped the port name, so these are the script's steps in
            // order.
            Assert.Equal(new[] { "bootloader entered", "erase answered S", "received 3500 bytes", "reset" }, StopDevice());
            Assert.Equal(100, progressBar.Value);
            Assert.Equal(0, errorBoxes);
        }

        [Fact]
        public void AnsweringNoAtTheConfirmationSendsNothing()
        {
            Open(Prefix);
            StartDevice(3500);
            confirmAnswer = "No";
            Run(() => StartProgramming(WriteFirmware(3500)));
            Assert.Empty(StopDevice());
        }

        [Theory]
        [InlineData(0, "", "missing.pgm", "Could not open the selected file.")]
        [InlineData(0, "", "firmware.pgm", "Could not open serial port connection.")]
        [InlineData(3500, "--echo=", "firmware.pgm", "Timed out trying to talk to bootloader.")]
        [InlineData(3500, "--echo=fwbootload", "firmware.pgm", "Character 0 is '102'; expected 'F'.")]
        [InlineData(3500, "--erase-reply=X", "firmware.pgm", "Error loading the Test Device file.")]
        [InlineData(3501, "", "firmware.pgm", "Error loading the Test Device file.")] // no '|'
        public void ProgramFailureShowsRedStatusAndAnErrorBoxAndGivesTheControlsBack(int flashSize, string deviceOptions, string fileName, string status)
        {
            Open(Prefix);
            // Flash size 0 means no device process, only an unopenable port; other rows start the
            // script with options that change its replies.
            if (flashSize == 0)
                File.WriteAllText(UsbDevices, Prefix + @"\1 /dev/ttyNONE");
            else
                StartDevice(flashSize, deviceOptions);
            // WriteFirmware always writes firmware.pgm, so "missing.pgm" names a file that does
            // not exist.
            WriteFirmware(3500);
            // Closes only after exactly one error box and with Browse, the file box and Program
            // enabled again.
            Run(() => StartProgramming(Path.Combine(folder, fileName)),
                () => errorBoxes == 1 && browseButton.Enabled && fileBox.Enabled && programButton.Enabled);
            Assert.Equal(status, statusLabel.Text);
            Assert.Equal(Color.Red, statusLabel.ForeColor);
        }

        [Fact]
        public void ClosingDuringTheUploadReleasesTheFileAndThePort()
        {
            Open(Prefix);
            StartDevice(3501); // never answers '|', so the upload waits for it
            // The script wrote "instanceId portName"; Split with no arguments splits on
            // whitespace, so element 1 is the port.
            string port = File.ReadAllText(UsbDevices).Split()[1];
            string file = WriteFirmware(3500);
            List<string> openWhileUploading = null;
            // Sampled on every tick, so openWhileUploading holds the snapshot from the tick on
            // which the bar reached 100 and the dialog was closed.
            Run(() => StartProgramming(file), () =>
            {
                openWhileUploading = OpenFiles();
                return progressBar.Value == 100;
            });
            List<string> openAfterClosing = OpenFiles();
            Assert.Contains(file, openWhileUploading);
            Assert.Contains(port, openWhileUploading);
            Assert.DoesNotContain(file, openAfterClosing);
            Assert.DoesNotContain(port, openAfterClosing);

            // The transfer, still waiting, then fails on the closed port and shows its error box.
            Stopwatch clock = Stopwatch.StartNew();
            // Run's timer is gone by now, so the error box that appears after closing has to be
            // answered here, for up to 15 s.
            while (errorBoxes == 0 && clock.Elapsed.TotalSeconds < 15)
            {
                AnswerBoxes();
                Thread.Sleep(50);
            }
            Assert.Equal(1, errorBoxes);
        }

        void Open(params string[] prefixes)
        {
            // Controls are looked up by name among the dialog's top-level controls; a renamed or
            // nested control yields null here.
            dialog = new FirmwareUpgrade("Test Device", prefixes);
            fileBox = (TextBox)dialog.Controls["fileTextbox"];
            portBox = (ComboBox)dialog.Controls["comCBox"];
            browseButton = (Button)dialog.Controls["browseButton"];
            programButton = (Button)dialog.Controls["programButton"];
            statusLabel = (Label)dialog.Controls["statusLabel"];
            progressBar = (ProgressBar)dialog.Controls["progressBar"];
        }

        /// <summary>
        /// Shows the dialog and runs act once it is shown. Once act has returned and finished
        /// holds, closes the dialog. Fails if the dialog is still open after 30 s.
        /// </summary>
        void Run(Action act, Func<bool> finished = null)
        {
            // Set inside callbacks on the UI thread and read after Application.Run returns.
            bool actDone = false, timedOut = false;
            Stopwatch clock = Stopwatch.StartNew();
            // A WinForms timer ticks from the message loop, so it keeps ticking while a modal box
            // opened by act pumps messages.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    AnswerBoxes();
                    timedOut = clock.Elapsed.TotalSeconds > 30;
                    if ((actDone && (finished == null || finished())) || timedOut)
                    {
                        timer.Stop();
                        // Closing the main form ends Application.Run.
                        dialog.Close();
                    }
                };
                dialog.Shown += delegate
                {
                    timer.Start();
                    // BeginInvoke defers act until Shown returns, so act runs from the message
                    // loop with the dialog already visible.
                    dialog.BeginInvoke((Action)(() => { act(); actDone = true; }));
                };
                Application.Run(dialog);
            }
            Assert.False(timedOut, "The dialog was still open after 30 s.");
        }

        /// <summary>
        /// Answers each box that has appeared since the last call, on its own thread: the file
        /// dialog with chosenFile, the confirmation with confirmAnswer, an error box with OK.
        /// </summary>
        void AnswerBoxes()
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
            {
                // The main dialog is skipped; forms not yet visible wait for a later tick.
                if (box != dialog && box.Visible && answered.Add(box))
                    box.BeginInvoke((Action)(() => Answer(box)));
            }
        }

        void Answer(Form box)
        {
            List<Control> controls = Descendants(box).ToList();
            // Ampersands are removed so that mnemonic labels such as "&Yes" still match.
            Func<string, Button> button = text => controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == text);
            if (button("Open") != null)
            {
                // Takes the second ComboBox in the file dialog's control tree as the field for the
                // file name.
                controls.OfType<ComboBox>().ElementAt(1).Text = chosenFile;
                button("Open").PerformClick();
            }
            else if (button("Yes") != null)
            {
                button(confirmAnswer).PerformClick();
            }
            else
            {
                Interlocked.Increment(ref errorBoxes);
                button("OK").PerformClick();
            }
        }

        static IEnumerable<Control> Descendants(Control parent)
        {
            // Depth-first: each child is listed before its own descendants.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }

        void DropDown()
        {
            // Opening and closing the drop-down is what fills the port list in these tests.
            portBox.DroppedDown = true;
            portBox.DroppedDown = false;
        }

        /// <summary>Types the file name, picks the first port and presses Program.</summary>
        void StartProgramming(string file)
        {
            fileBox.Text = file;
            DropDown();
            programButton.PerformClick();
        }

        string WriteFirmware(int length)
        {
            byte[] firmware = new byte[length];
            // Seeding with the length makes the same length give the same bytes; the file name is
            // fixed, so each call overwrites it.
            new Random(length).NextBytes(firmware);
            string file = Path.Combine(folder, "firmware.pgm");
            File.WriteAllBytes(file, firmware);
            return file;
        }

        /// <summary>Starts the device stand-in, which adds its port to USB_DEVICES.</summary>
        void StartDevice(int flashSize, string options = "")
        {
            device = new Process();
            // Passes the flash size, the path where the script saves the image, and any extra
            // options.
            device.StartInfo = new ProcessStartInfo("python3", Stubs + "/bootloader_device.py " + flashSize + " " + Image + " " + options)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // e.Data is null once output ends.
            device.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (deviceOutput) deviceOutput.Add(e.Data); };
            device.Start();
            device.BeginOutputReadLine();
            Stopwatch clock = Stopwatch.StartNew();
            // Waits until the port is in usb.txt and the script has printed its first line; fails
            // after 10 s.
            while (File.ReadAllText(UsbDevices).Length == 0 || deviceOutput.Count == 0)
            {
                Assert.True(clock.Elapsed.TotalSeconds < 10, "The device stand-in did not start.");
                Thread.Sleep(20);
            }
        }

        /// <summary>Stops the device and returns what it said it did, after its port name.</summary>
        string[] StopDevice()
        {
            // Gives the script's last lines time to arrive before it is killed.
            Thread.Sleep(200);
            device.Kill();
            device.WaitForExit();
            lock (deviceOutput)
                return deviceOutput.Skip(1).ToArray();
        }

        /// <summary>
        /// readlink returns the byte count without a terminator, or -1 on failure.
        /// </summary>
        [DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>The files that this process holds open.</summary>
        static List<string> OpenFiles()
        {
            List<string> files = new List<string>();
            foreach (string descriptor in Directory.GetFileSystemEntries("/proc/self/fd"))
            {
                // readlink truncates targets longer than 4096 bytes to fit the buffer.
                byte[] buffer = new byte[4096];
                int length = readlink(descriptor, buffer, buffer.Length);
                // Descriptors that fail to read return -1 and are skipped.
                if (length > 0)
                    files.Add(Encoding.UTF8.GetString(buffer, 0, length));
            }
            return files;
        }
    }
}
