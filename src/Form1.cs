/*
 * Finds a responding device on the PC's serial ports, then copies its memory to a file, writes a
 * file back to it, or downloads measurement records, all driven by timer1_Tick_1 as a state
 * machine on Estat. The button handlers only set Estat, and the next tick acts on it. Outgoing
 * requests are framed, scrambled with the Clau table and byte-stuffed by Transmet from the payload
 * in BufTX. Replies are unstuffed, unscrambled and CRC-checked by DecriptaEsclau on the serial
 * DataReceived event. A verified reply lands in BufDecript and raises NovaTrama, which
 * WaitForAnswer polls while pumping UI messages.
 */
namespace IxviTro
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;

    public class Form1 : Form
    {
        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_CONTEXTHELP = unchecked((int)0xF180);
        /// <summary>
        /// Size in bytes of the address range copied or written in 0x40-byte steps: 0x1FC40 =
        /// 130112, and 130112 / 64 = 2033 blocks.
        /// </summary>
        private int totalmem = 0x1FC40;
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);
        /// <summary>
        /// Holds the last frame that passed the CRC check. Index 0 is the start byte, 1 the
        /// address, 2 the frame length, and the payload starts at 5. It has 256 bytes because the
        /// length byte cannot exceed 255.
        /// </summary>
        private byte[] BufDecript = new byte[0x100];
        /// <summary>
        /// Assembly buffer for the frame being received, written at index RxByteFad. It is cleared
        /// after a good frame so a stale length byte cannot complete the next one.
        /// </summary>
        private byte[] BufTemp = new byte[0x100];
        /// <summary>
        /// Payload handed to Transmet, which copies it into the frame from offset 6. The update
        /// state fills 70 bytes of it.
        /// </summary>
        private byte[] BufTX = new byte[100];
        private byte[] BufTxTemp = new byte[100];
        private byte[] BufEncript = new byte[100];
        // Stand-in key table, shared with the HUB stand-in in stubs/; the HUB's real 256-byte table replaces it.
        public static readonly byte[] Clau = new byte[]
        {
            0xbb, 0x8b, 0xf4, 0x4d, 0x05, 0xad, 0x2a, 0xd3, 0x95, 0x0f, 0x1a, 0xb3, 0x76, 0xd2, 0xe2, 0xac,
            0xef, 0x97, 0xd7, 0xf2, 0x54, 0x6d, 0x3f, 0x0e, 0xdb, 0xcb, 0xa7, 0xc6, 0x0c, 0x77, 0xf6, 0xa9,
            0xe8, 0x01, 0x6c, 0x63, 0x37, 0xbf, 0xbd, 0xc2, 0x0d, 0x62, 0x56, 0x40, 0xd8, 0x86, 0x5c, 0x93,
            0x24, 0x6a, 0x9f, 0x84, 0x50, 0x91, 0x15, 0x1b, 0x25, 0xc3, 0xa3, 0x5d, 0x43, 0x92, 0xe3, 0x94,
            0xda, 0x09, 0xdc, 0x10, 0xa2, 0xce, 0x31, 0x74, 0x13, 0xdf, 0x8e, 0xe4, 0xca, 0x7b, 0x9d, 0x98,
            0x1f, 0xf8, 0x4c, 0x7f, 0xc4, 0xa5, 0x2b, 0xaf, 0x14, 0x1e, 0x52, 0x46, 0x4b, 0xe1, 0x42, 0xec,
            0xfd, 0x5b, 0x64, 0xcc, 0x2f, 0x21, 0x26, 0xd9, 0xa0, 0x55, 0x1c, 0x06, 0x82, 0x72, 0x16, 0xe6,
            0x83, 0x7e, 0xae, 0x35, 0x2d, 0x36, 0x53, 0x73, 0xc9, 0x4a, 0xa4, 0xb9, 0x68, 0x99, 0xe0, 0xfb,
            0x1d, 0x69, 0xdd, 0x71, 0xa6, 0x28, 0x44, 0xee, 0xe5, 0x9c, 0xfc, 0x33, 0x88, 0x00, 0x61, 0x65,
            0x85, 0x47, 0x02, 0x67, 0xed, 0xba, 0x3c, 0x9b, 0x6f, 0x30, 0xc0, 0x23, 0xb0, 0xd1, 0x7a, 0xb7,
            0x80, 0xb2, 0xa1, 0x5f, 0x79, 0x3b, 0x75, 0xd4, 0xab, 0x4e, 0x87, 0x81, 0x49, 0x2c, 0x57, 0x04,
            0xf5, 0xc7, 0xeb, 0xb1, 0x34, 0x41, 0xc5, 0x20, 0xd5, 0x9e, 0x17, 0x90, 0x8c, 0x3a, 0xcd, 0x58,
            0xcf, 0x0b, 0x7c, 0xe9, 0xea, 0x18, 0x4f, 0x6e, 0x60, 0x78, 0x5a, 0x03, 0xf7, 0x7d, 0x12, 0xf0,
            0x0a, 0x66, 0xff, 0xd6, 0x6b, 0x08, 0xa8, 0xb8, 0xf9, 0xd0, 0x89, 0xc1, 0x38, 0x51, 0xf1, 0x22,
            0x3d, 0xbe, 0x3e, 0x59, 0xe7, 0x48, 0xfa, 0xfe, 0xbc, 0x9a, 0xc8, 0x2e, 0x70, 0xde, 0xb4, 0x8f,
            0x29, 0x11, 0xb6, 0x96, 0x07, 0x5e, 0x32, 0x45, 0xf3, 0x39, 0xb5, 0x19, 0x27, 0xaa, 0x8a, 0x8d
        };
        /// <summary>
        /// Not read by any method shown here.
        /// </summary>
        private int IdDevice = 0x81;
        /// <summary>
        /// Upper bound for PunterProg in state 7. Blocks start at 0, 0x20, … up to 0x1de0, which
        /// gives 240 blocks of 32 words.
        /// </summary>
        private int MaxRom = 0x1dff;
        private int ModelDevice = 2;
        /// <summary>
        /// Program words read by EnviaBoot8 (two bytes each) and EnviaBoot16 (three bytes each).
        /// </summary>
        private int[] Programa = new int[0x1e00];
        /// <summary>
        /// Inverse of Clau, built in Form1_Load so that ReverseClau[Clau[i]] == i. It must be
        /// filled before any scrambled frame is decoded, and the inversion holds only if Clau
        /// contains each byte value once.
        /// </summary>
        private byte[] ReverseClau = new byte[0x100];
        /// <summary>
        /// Next write index into BufTemp. 0 means no frame is open and bytes are ignored until a
        /// start byte arrives.
        /// </summary>
        private int RxByteFad;
        /// <summary>
        /// Set to 1 when the previous byte was the 0xfd escape, so the next byte is mapped back to
        /// the value it stands for.
        /// </summary>
        private int Stuffing;
        /// <summary>
        /// Current state of the timer-driven state machine. State 3 has no case and so idles until
        /// a button sets 20, 0x15 or 0x17.
        /// </summary>
        private int Estat;
        /// <summary>
        /// Index into listDetectedCOM of the port being probed. It advances on open failure or on
        /// timeout and wraps in state 1.
        /// </summary>
        private int comIndex;
        private int PunterProg;
        private int ProgLenght;
        /// <summary>
        /// Number of ticks spent in state 2 on the current port. After three ticks the port is
        /// given up.
        /// </summary>
        private int Espera;
        private int BootMode;
        private int IdFadecRebuda;
        private int EntraABoot;
        private int VerHard;
        private int VerSoft;
        private int FoundDevice;
        /// <summary>
        /// Set to 1 by the receive handler when a verified frame is ready. Senders clear it before
        /// each request so an earlier frame cannot end the wait.
        /// </summary>
        private int NovaTrama;
        /// <summary>
        /// Set when the expected single-byte acknowledgement is read in the boot states 5 and 7.
        /// </summary>
        private int Ack;
        private long elapsed_time;
        private IContainer components;
        private SerialPort serialPort;
        private GroupBox groupComm;
        private ListBox listDetectedCOM;
        private TextBox selectedCOM;
        private Label label5;
        private Label label4;
        private ProgressBar progressBar;
        private Timer timer1;
        private TabPage tabMessages;
        private TextBox textMessages;
        private TabControl tabControl;
        private PictureBox pictureBox1;
        private Button buttonCopy;
        private Button buttonUpdate;
        private Button Measureskk;
        private Button Measures;

        public Form1()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Only requests state 20. The copy runs on the next timer tick, not inside the click.
        /// </summary>
        private void buttonCopy_Click(object sender, EventArgs e)
        {
            this.Estat = 20;
        }

        /// <summary>
        /// 0x15 is state 21, the file-to-device update.
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            this.Estat = 0x15;
        }

        /// <summary>
        /// SerialPort raises DataReceived on a worker thread. The IsOpen check avoids reading after
        /// the state machine has closed the port between events.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            if (((SerialPort)sender).IsOpen)
            {
                this.DecriptaEsclau();
            }
        }

        /// <summary>
        /// Sends a fixed 4-byte probe payload to address 0x80. Any verified reply sets FoundDevice,
        /// which state 2 checks.
        /// </summary>
        private void BuscaAlgu()
        {
            this.BufTX[0] = 0x48;
            this.BufTX[1] = 0x6f;
            this.BufTX[2] = 0x6c;
            this.BufTX[3] = 0x61;
            this.Transmet(0x80, 4);
        }

        /// <summary>
        /// Reads every available byte and feeds a frame state machine. 0x3d opens a frame, 0xfd
        /// escapes the next byte, and bytes at positions 2 and up are unscrambled when the address
        /// byte is above 0x80. When RxByteFad reaches the length byte, the CRC is checked and a
        /// good frame is copied to BufDecript.
        /// </summary>
        private void DecriptaEsclau()
        {
            int num4 = 0;
            int num5 = 0;
            while (0 < this.serialPort.BytesToRead)
            {
                byte num = (byte)this.serialPort.ReadByte();
                // A raw 0x3d always restarts the frame, which is why Transmet-style stuffing must
                // keep 0x3d out of frame bodies.
                if (num == 0x3d)
                {
                    this.RxByteFad = 1;
                    this.BufTemp[0] = 0x3d;
                    this.BufTemp[1] = 0;
                    this.Stuffing = 0;
                }
                else if (this.RxByteFad > 0)
                {
                    if (num == 0xfd)
                    {
                        this.Stuffing = 1;
                    }
                    else
                    {
                        // Reverses the sender's escapes: 0xfd 01 becomes 0x3e, 0xfd 02 becomes
                        // 0x3d, and 0xfd 03 becomes 0xfd.
                        if (this.Stuffing == 1)
                        {
                            if (num == 1)
                            {
                                num = 0x3e;
                            }
                            if (num == 2)
                            {
                                num = 0x3d;
                            }
                            if (num == 3)
                            {
                                num = 0xfd;
                            }
                            this.Stuffing = 0;
                        }
                        // The address at index 1 is stored while BufTemp[1] is still 0, so it
                        // stays plain. Only frames whose address is above 0x80 are scrambled.
                        if (this.BufTemp[1] > 0x80)
                        {
                            // Undoes Transmet's scrambling. The received byte minus 7·position,
                            // and for positions above 4 also minus Clau[key byte at 4], gives
                            // Clau[plain], which ReverseClau maps back. Example: at position 2 the
                            // offset is 14, so received r decodes to ReverseClau[(r + 0x1000 − 14)
                            // % 256]. Adding 0x1000, a multiple of 256, keeps the difference
                            // non-negative when the offset exceeds r.
                            num4 = this.RxByteFad;
                            num4 = (num4 * 7) % 0x100;
                            if (this.RxByteFad > 4)
                            {
                                // BufTemp[4] has already been unscrambled without a key, because
                                // position 4 is stored before 5 and the key is only added above 4.
                                num4 += Clau[this.BufTemp[4]];
                            }
                            num5 = num + 0x1000;
                            num4 = (num5 - num4) % 0x100;
                            num = this.ReverseClau[num4];
                        }
                        this.BufTemp[this.RxByteFad] = num;
                        this.RxByteFad++;
                        // Wraps instead of overflowing. A length byte of at most 255 always
                        // completes before the wrap.
                        if (this.RxByteFad >= this.BufTemp.Length)
                        {
                            this.RxByteFad = 0;
                        }
                    }
                }
                // The length byte counts every frame byte from the start byte on, so the frame is
                // complete when the write index equals it. Requiring more than 6 keeps the header
                // from matching early.
                if ((this.BufTemp[2] == this.RxByteFad) && (this.RxByteFad > 6))
                {
                    this.RxByteFad = 0;
                    // The received CRC sits at 3 (high) and 4 (low). It is zeroed before
                    // recomputing because the checksum was taken over the frame with those bytes
                    // set to 0.
                    num5 = this.BufTemp[3] * 0x100;
                    num5 += this.BufTemp[4];
                    this.BufTemp[3] = 0;
                    this.BufTemp[4] = 0;
                    //复制前一个数组中的许多字节
                    byte[] frame = new byte[this.BufTemp[2]];
                    Array.Copy(this.BufTemp, frame, this.BufTemp[2]);
                    //创建变量
                    var crc16 = new Crc16(Crc16Mode.CcittKermit);
                    byte[] checksum = crc16.ComputeChecksumBytes(frame);
                    num4 = (checksum[0] + (checksum[1] * 0x100));
                    // Example: a checksum of { 0x34, 0x12 } becomes 0x1234 here and must equal
                    // BufTemp[3] = 0x12, BufTemp[4] = 0x34.
                    if (num4 == num5)
                    {
                        this.FoundDevice = 1;
                        num4 = this.BufTemp[2];
                        int index = 0;
                        while (index < num4)
                        {
                            // Copies and clears in one pass. Zeroing the old length byte keeps the
                            // completion test from firing on leftovers.
                            this.BufDecript[index] = this.BufTemp[index];
                            this.BufTemp[index] = 0;
                            index++;
                        }
                        this.NovaTrama = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Same decoding as DecriptaEsclau, but for frames that start with 0x3e and carry their CRC
        /// at 4 and 5, the layout Transmet produces. Here NovaTrama is raised whenever a
        /// full-length frame ends, whether or not the CRC matched.
        /// </summary>
        private void DecriptaMaster()
        {
            int num4 = 0;
            int num5 = 0;
            while (0 < this.serialPort.BytesToRead)
            {
                byte num = (byte)this.serialPort.ReadByte();
                if (num == 0x3e)
                {
                    this.RxByteFad = 1;
                    this.BufTemp[0] = 0x3e;
                    this.BufTemp[1] = 0;
                    this.Stuffing = 0;
                }
                else if (this.RxByteFad > 0)
                {
                    if (num == 0xfd)
                    {
                        this.Stuffing = 1;
                    }
                    else
                    {
                        if (this.Stuffing == 1)
                        {
                            if (num == 1)
                            {
                                num = 0x3e;
                            }
                            if (num == 2)
                            {
                                num = 0x3d;
                            }
                            if (num == 3)
                            {
                                num = 0xfd;
                            }
                            this.Stuffing = 0;
                        }
                        if (this.BufTemp[1] > 0x80)
                        {
                            num4 = this.RxByteFad;
                            num4 = (num4 * 7) % 0x100;
                            if (this.RxByteFad > 4)
                            {
                                num4 += Clau[this.BufTemp[4]];
                            }
                            num5 = num + 0x1000;
                            num4 = (num5 - num4) % 0x100;
                            num = this.ReverseClau[num4];
                        }
                        this.BufTemp[this.RxByteFad] = num;
                        this.RxByteFad++;
                        if (this.RxByteFad >= this.BufTemp.Length)
                        {
                            this.RxByteFad = 0;
                        }
                    }
                }
                if ((this.BufTemp[2] == this.RxByteFad) && (this.RxByteFad > 6))
                {
                    this.RxByteFad = 0;
                    num5 = this.BufTemp[4] * 0x100;
                    num5 += this.BufTemp[5];
                    this.BufTemp[4] = 0;
                    this.BufTemp[5] = 0;
                    byte[] frame = new byte[this.BufTemp[2]];
                    Array.Copy(this.BufTemp, frame, this.BufTemp[2]);
                    var crc16 = new Crc16(Crc16Mode.CcittKermit);
                    byte[] checksum = crc16.ComputeChecksumBytes(frame);
                    num4 = (checksum[0] + (checksum[1] * 0x100));
                    if (num4 == num5)
                    {
                        this.FoundDevice = 1;
                        int index = 0;
                        while (index < this.BufTemp[2])
                        {
                            this.BufDecript[index] = this.BufTemp[index];
                            index++;
                        }
                        this.BufTemp[index] = 0;
                    }
                    this.NovaTrama = 1;
                }
            }
        }

        private void DemanaId()
        {
            // A prebuilt frame written raw, without going through Transmet.
            byte[] buffer = new byte[] { 0x3d, 0x85, 12, 0xd8, 0x7a, 80, 0xeb, 0xf2 };
            this.serialPort.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Payload: command 1 followed by a 24-bit big-endian address. Example: 0x1FC00 becomes 01
        /// 01 FC 00.
        /// </summary>
        private void DemanaMem(int adressaMem, int dispositiu)
        {
            this.BufTX[0] = 1;
            this.BufTX[1] = (byte)(adressaMem >> 16);
            this.BufTX[2] = (byte)(adressaMem >> 8);
            this.BufTX[3] = (byte)adressaMem;
            this.Transmet(dispositiu, 4);
        }

        /// <summary>
        /// Payload: command 5 followed by a 16-bit big-endian set number. Example: 0x5dc0 becomes
        /// 05 5D C0.
        /// </summary>
        private void DemanaMesura(int NumSet, int dispositiu)
        {
            this.BufTX[0] = 5;
            this.BufTX[1] = (byte)(NumSet >> 8);
            this.BufTX[2] = (byte)NumSet;
            this.Transmet(dispositiu, 3);
        }

        /// <summary>
        /// Prebuilt frame written raw, like DemanaId.
        /// </summary>
        private void EntraBoot()
        {
            byte[] buffer = new byte[] { 0x3d, 0x85, 12, 13, 0x6d, 0x45, 0xde, 0xe5 };
            this.serialPort.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Prebuilt frames written raw; neither is scrambled or stuffed here.
        /// </summary>
        private void EntraBootBomba()
        {
            byte[] buffer = new byte[] { 0x3e, 0x81, 0xe5, 7, 0xe8, 0x57, 0x35, 60, 0x43 };
            this.serialPort.Write(buffer, 0, buffer.Length);
        }

        private void EntraBootHeli()
        {
            byte[] buffer = new byte[] { 0x3e, 0x86, 0xe5, 7, 0xfd, 3, 20, 0x4a, 0x51, 0x58 };
            this.serialPort.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Builds a 53-byte boot record. It holds 0xc1, the command, the address Punter·2
        /// big-endian, then 16 words of three bytes each (indexes 4–51, high to low), then a
        /// checksum at 52. Example: Punter 0x100 gives address bytes 02 00. The record is written
        /// raw, with no stuffing or scrambling.
        /// </summary>
        private void EnviaBoot16(int Comanda, int Punter)
        {
            byte[] buffer = new byte[0x35];
            int index = 0;
            int checksum = 0;
            int adres = Punter * 2;
            index = 0;
            while (index < buffer.Length)
            {
                buffer[index] = 0;
                index++;
            }
            buffer[0] = 0xc1;
            buffer[1] = (byte)Comanda;
            buffer[2] = (byte)(adres / 0x100);
            buffer[3] = (byte)adres;
            index = 4;
            while (index < (buffer.Length - 1))
            {
                buffer[index] = (byte)(this.Programa[Punter] / 0x10000);
                index++;
                buffer[index] = (byte)(this.Programa[Punter] / 0x100);
                index++;
                buffer[index] = (byte)this.Programa[Punter];
                Punter++;
                index++;
            }
            // The checksum is the byte sum of indexes 1 through 51 mod 256. It excludes the 0xc1
            // header and the checksum slot itself.
            index = 1;
            while (index < (buffer.Length - 1))
            {
                checksum += buffer[index];
                checksum %= 0x100;
                index++;
            }
            buffer[buffer.Length - 1] = (byte)checksum;
            this.serialPort.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Builds a 69-byte boot record: 0xc1, the command, adres big-endian (not doubled), 32
        /// two-byte words, and a checksum at 68 over bytes 1–67. The address bytes are captured
        /// before the loop advances adres by 32, which matches state 7's 0x20 step.
        /// </summary>
        private void EnviaBoot8(int Comanda, int adres)
        {
            byte[] buffer = new byte[0x45];
            int index = 0;
            int checksum = 0;
            for (index = 0; index < buffer.Length; index++)
            {
                buffer[index] = 0;
            }
            buffer[0] = 0xc1;
            buffer[1] = (byte)Comanda;
            buffer[2] = (byte)(adres / 0x100);
            buffer[3] = (byte)adres;
            // The loop header and the body each advance index, so every pass fills one high/low
            // word pair. 64 data bytes cover indexes 4–67.
            for (index = 4; index < (buffer.Length - 1); index++)
            {
                buffer[index] = (byte)(this.Programa[adres] / 0x100);
                index++;
                buffer[index] = (byte)this.Programa[adres];
                adres++;
            }
            for (index = 1; index < (buffer.Length - 1); index++)
            {
                checksum += buffer[index];
                checksum %= 0x100;
            }
            buffer[buffer.Length - 1] = (byte)checksum;
            this.serialPort.Write(buffer, 0, buffer.Length);
        }

        private void Form1_Closing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// Builds ReverseClau before any frame can arrive, then starts the 500 ms timer that runs
        /// state 0, the port scan.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.tabControl.SelectedIndex = 1;
            this.tabControl.SelectedIndex = 0;
            for (int i = 0; i < 0x100; i++)
            {
                this.ReverseClau[Clau[i]] = (byte)i;
            }
            this.timer1.Interval = 500;
            this.timer1.Enabled = true;
            this.timer1.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Among its settings, timer1.Tick is wired to timer1_Tick_1 and the
        /// buttons to their handlers. progressBar.Maximum is 10000, the scale all progress formulas
        /// target. Copy, Update and Measures start disabled until state 2 finds a device.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.serialPort = new System.IO.Ports.SerialPort(this.components);
            this.groupComm = new System.Windows.Forms.GroupBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.listDetectedCOM = new System.Windows.Forms.ListBox();
            this.selectedCOM = new System.Windows.Forms.TextBox();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.textMessages = new System.Windows.Forms.TextBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.tabMessages = new System.Windows.Forms.TabPage();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.buttonCopy = new System.Windows.Forms.Button();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.Measureskk = new System.Windows.Forms.Button();
            this.Measures = new System.Windows.Forms.Button();
            this.groupComm.SuspendLayout();
            this.tabMessages.SuspendLayout();
            this.tabControl.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // groupComm
            // 
            this.groupComm.Controls.Add(this.label5);
            this.groupComm.Controls.Add(this.label4);
            this.groupComm.Controls.Add(this.listDetectedCOM);
            this.groupComm.Controls.Add(this.selectedCOM);
            this.groupComm.Location = new System.Drawing.Point(506, 18);
            this.groupComm.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.groupComm.Name = "groupComm";
            this.groupComm.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.groupComm.Size = new System.Drawing.Size(333, 323);
            this.groupComm.TabIndex = 4;
            this.groupComm.TabStop = false;
            this.groupComm.Text = "Comm";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(176, 25);
            this.label5.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(119, 20);
            this.label5.TabIndex = 12;
            this.label5.Text = "Detected COM:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(9, 25);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(116, 20);
            this.label4.TabIndex = 11;
            this.label4.Text = "Selected COM:";
            // 
            // listDetectedCOM
            // 
            this.listDetectedCOM.FormattingEnabled = true;
            this.listDetectedCOM.ItemHeight = 20;
            this.listDetectedCOM.Location = new System.Drawing.Point(180, 65);
            this.listDetectedCOM.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.listDetectedCOM.Name = "listDetectedCOM";
            this.listDetectedCOM.Size = new System.Drawing.Size(134, 204);
            this.listDetectedCOM.TabIndex = 8;
            // 
            // selectedCOM
            // 
            this.selectedCOM.Location = new System.Drawing.Point(8, 49);
            this.selectedCOM.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.selectedCOM.Name = "selectedCOM";
            this.selectedCOM.Size = new System.Drawing.Size(138, 26);
            this.selectedCOM.TabIndex = 7;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(14, 351);
            this.progressBar.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.progressBar.Maximum = 10000;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(820, 15);
            this.progressBar.TabIndex = 8;
            // 
            // textMessages
            // 
            this.textMessages.BackColor = System.Drawing.SystemColors.HighlightText;
            this.textMessages.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textMessages.Location = new System.Drawing.Point(0, 0);
            this.textMessages.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.textMessages.Multiline = true;
            this.textMessages.Name = "textMessages";
            this.textMessages.ReadOnly = true;
            this.textMessages.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textMessages.Size = new System.Drawing.Size(662, 246);
            this.textMessages.TabIndex = 1;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick_1);
            // 
            // tabMessages
            // 
            this.tabMessages.Controls.Add(this.textMessages);
            this.tabMessages.Location = new System.Drawing.Point(4, 29);
            this.tabMessages.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.tabMessages.Name = "tabMessages";
            this.tabMessages.Padding = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.tabMessages.Size = new System.Drawing.Size(631, 165);
            this.tabMessages.TabIndex = 0;
            this.tabMessages.Text = "Messages";
            this.tabMessages.UseVisualStyleBackColor = true;
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabMessages);
            this.tabControl.Location = new System.Drawing.Point(14, 143);
            this.tabControl.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(639, 198);
            this.tabControl.TabIndex = 5;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(14, 18);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(362, 103);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 9;
            this.pictureBox1.TabStop = false;
            // 
            // buttonCopy
            // 
            this.buttonCopy.Enabled = false;
            this.buttonCopy.Location = new System.Drawing.Point(32, 395);
            this.buttonCopy.Name = "buttonCopy";
            this.buttonCopy.Size = new System.Drawing.Size(87, 47);
            this.buttonCopy.TabIndex = 10;
            this.buttonCopy.Text = "Copy";
            this.buttonCopy.UseVisualStyleBackColor = true;
            this.buttonCopy.Visible = false;
            this.buttonCopy.Click += new System.EventHandler(this.buttonCopy_Click);
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Enabled = false;
            this.buttonUpdate.Location = new System.Drawing.Point(166, 395);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(87, 47);
            this.buttonUpdate.TabIndex = 11;
            this.buttonUpdate.Text = "Update";
            this.buttonUpdate.UseVisualStyleBackColor = true;
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // Measureskk
            // 
            this.Measureskk.Location = new System.Drawing.Point(0, 0);
            this.Measureskk.Name = "Measureskk";
            this.Measureskk.Size = new System.Drawing.Size(75, 23);
            this.Measureskk.TabIndex = 14;
            // 
            // Measures
            // 
            this.Measures.Enabled = false;
            this.Measures.Location = new System.Drawing.Point(639, 417);
            this.Measures.Name = "Measures";
            this.Measures.Size = new System.Drawing.Size(162, 47);
            this.Measures.TabIndex = 13;
            this.Measures.Text = "Download Measures";
            this.Measures.UseVisualStyleBackColor = true;
            this.Measures.Click += new System.EventHandler(this.Measures_Click);
            // 
            // Form1
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(863, 504);
            this.Controls.Add(this.Measures);
            this.Controls.Add(this.Measureskk);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.buttonCopy);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.groupComm);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Velrara HubPro 1.0";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_Closing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.groupComm.ResumeLayout(false);
            this.groupComm.PerformLayout();
            this.tabMessages.ResumeLayout(false);
            this.tabMessages.PerformLayout();
            this.tabControl.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// State 0x17 (23), the measurement download.
        /// </summary>
        private void Measures_Click(object sender, EventArgs e)
        {
            this.Estat = 0x17;
        }

        /// <summary>
        /// Builds a frame: 0x3e, the address, length = payload + 6, the constant 3, two CRC bytes,
        /// then the payload. The CRC is computed with bytes 4 and 5 zero, matching the receiver.
        /// Then positions 2 up to length−1 are scrambled and bytes 1 onward are byte-stuffed.
        /// Example: DemanaMem's 4-byte payload gives a 10-byte frame before stuffing.
        /// </summary>
        private void Transmet(int desti, int lenght)
        {
            byte[] buffer = new byte[100];
            int index;
            int position;
            int key;
            int encrypted;
            int sendLength;
            byte[] buffer2 = new byte[100];
            buffer[0] = 0x3e;
            buffer[1] = (byte)(desti & 0xff);
            buffer[2] = (byte)((lenght + 6) & 0xff);
            buffer[3] = 3;
            buffer[4] = 0;
            buffer[5] = 0;
            for (index = 6; index < (buffer[2] + 1); index++)
            {
                buffer[index] = this.BufTX[index - 6];
            }
            byte[] crcData = new byte[buffer[2]];
            for (index = 0; index < buffer[2]; index++)
            {
                crcData[index] = buffer[index];
            }
            var crc16 = new Crc16(Crc16Mode.CcittKermit);
            byte[] checksum = crc16.ComputeChecksumBytes(crcData);
            // CRC high byte at 4, low at 5. Byte 4 also becomes the scrambling key for positions
            // above 4.
            buffer[4] = checksum[1];
            buffer[5] = checksum[0];
            // The key is taken before scrambling, so the receiver can unscramble byte 4 first (it
            // has no key term) and then use it for the rest.
            key = buffer[4];
            // Position p becomes (7p + Clau[key] if p > 4 + Clau[plain]) & 0xff. Bytes 0 and 1
            // stay plain so the receiver can find the start and see from address > 0x80 that the
            // frame is scrambled.
            for (index = 2; index < (lenght + 6); index++)
            {
                encrypted = index;
                encrypted *= 7;
                if (index > 4)
                {
                    encrypted += Clau[key];
                }
                encrypted += Clau[buffer[index]];
                buffer[index] = (byte)(encrypted & 0xff);
            }
            // Escapes any 0x3e, 0x3d or 0xfd as 0xfd followed by 1, 2 or 3, so the only raw start
            // byte is at index 0. buffer2[0] is unused because buffer[0] keeps the 0x3e.
            position = 1;
            index = 1;
            while (index < (lenght + 6))
            {
                if (buffer[index] == 0x3e)
                {
                    buffer2[position] = 0xfd;
                    position++;
                    buffer2[position] = 1;
                    position++;
                }
                else if (buffer[index] == 0x3d)
                {
                    buffer2[position] = 0xfd;
                    position++;
                    buffer2[position] = 2;
                    position++;
                }
                else if (buffer[index] == 0xfd)
                {
                    buffer2[position] = 0xfd;
                    position++;
                    buffer2[position] = 3;
                    position++;
                }
                else
                {
                    buffer2[position] = buffer[index];
                    position++;
                }
                index++;
            }
            sendLength = position + 1;
            index = 1;
            while (index < sendLength)
            {
                buffer[index] = buffer2[index];
                index++;
            }
            try
            {
                this.serialPort.Write(buffer, 0, sendLength);
            }
            catch (Exception exception)
            {
                this.textMessages.AppendText("Error: Can't Open " + this.selectedCOM.Text + exception + " serial port!!!\r\n");
            }
        }

        /// <summary>
        /// Refills the list from SerialPort.GetPortNames. State 1 probes the ports in that order by
        /// comIndex.
        /// </summary>
        private void searchCOM()
        {
            string[] portNames = SerialPort.GetPortNames();
            this.listDetectedCOM.Items.Clear();
            foreach (string str in portNames)
            {
                this.listDetectedCOM.Items.Add(str);
            }
        }

        /// <summary>
        /// The timer is stopped on entry and restarted at the end, so states that block in loops
        /// with DoEvents cannot be re-entered by another tick. Any path that returns early leaves
        /// it stopped.
        /// </summary>
        private void timer1_Tick_1(object sender, EventArgs e)
        {
            this.timer1.Stop();
            switch (this.Estat)
            {
                case 0:
                    this.searchCOM();
                    // Returns before timer1.Start, so with no ports listed no further ticks run.
                    if (this.listDetectedCOM.Items.Count == 0)
                    {
                        this.textMessages.AppendText("Error: There is not a Velrara device attached to the PC!!!\r\n");
                        this.textMessages.AppendText("\r\n---------------------------------------------------------\r\n\r\n");
                        return;
                    }
                    else
                    {
                        this.Estat = 1;
                    }
                    break;
                case 1:
                    // After the last port, the scan wraps to the first one and clears the message
                    // box.
                    if (this.comIndex > (this.listDetectedCOM.Items.Count - 1))
                    {
                        this.comIndex = 0;
                        this.textMessages.Text = "";
                    }
                    this.listDetectedCOM.SelectedIndex = this.comIndex;
                    this.selectedCOM.Text = (string)this.listDetectedCOM.SelectedItem;
                    this.serialPort.Close();
                    this.serialPort.PortName = this.selectedCOM.Text;
                    // 0x4b00 is 19200 baud, 8 data bits, no parity, one stop bit.
                    this.serialPort.BaudRate = 0x4b00;
                    this.serialPort.ReadTimeout = 200;
                    this.serialPort.Parity = System.IO.Ports.Parity.None;
                    this.serialPort.StopBits = System.IO.Ports.StopBits.One;
                    this.serialPort.DataBits = 8;
                    this.serialPort.Handshake = System.IO.Ports.Handshake.None;
                    this.serialPort.RtsEnable = true;
                    this.serialPort.DtrEnable = true;
                    // Removing the handler before adding it keeps a port reopened on a later pass
                    // from getting two subscriptions.
                    this.serialPort.DataReceived -= new SerialDataReceivedEventHandler(this.DataReceivedHandler);
                    this.serialPort.DataReceived += new SerialDataReceivedEventHandler(this.DataReceivedHandler);
                    try
                    {
                        this.serialPort.Open();
                        this.textMessages.AppendText("Searching for device at " + this.selectedCOM.Text + "\r\n");
                        this.Estat = 2;
                        this.FoundDevice = 0;
                        this.Espera = 0;
                        this.BootMode = 0;
                    }
                    catch
                    {
                        this.textMessages.AppendText("Error: Can't Open " + this.selectedCOM.Text + " serial port!!!\r\n");
                        // Stays in state 1, so the next tick tries the next port.
                        this.comIndex++;  
                    }
                    break;
                case 2:
                    // The probe goes out only on the first tick (Espera 0). The following ticks
                    // just wait for the receive handler to set FoundDevice.
                    if (this.FoundDevice == 0)
                    {
                        if (this.Espera == 0)
                        {
                            this.BuscaAlgu();
                        }
                    }
                    else if (0x83 == this.BufDecript[1])
                    {
                        this.textMessages.Text = "";
                        this.textMessages.AppendText("Device detected!!!\r\n");
                        this.textMessages.Text = "";
                        this.textMessages.AppendText("Velrara Turbine HUB detected!!!\r\n");
                        byte[] bytes = new byte[3];
                        bytes[0] = this.BufDecript[5];
                        bytes[1] = this.BufDecript[6];
                        bytes[2] = this.BufDecript[7];
                        string str = Encoding.ASCII.GetString(bytes);
                        this.textMessages.AppendText("Version：  " + str);
                        this.textMessages.AppendText(" \r\n");
                        this.Estat = 3;
                        this.buttonCopy.Enabled = false;
                        this.buttonCopy.Visible = false;
                        this.buttonUpdate.Enabled = true;
                        this.Measures.Enabled = true;
                    }
                    else
                    {
                        this.textMessages.AppendText("Wrong device connected!!!\r\n");
                        this.Estat = 10;
                    }
                    this.Espera++;
                    // Three ticks of 500 ms each, about 1.5 s, per port. Then the port is closed
                    // and the scan moves on.
                    if (this.Espera > 2)
                    {
                        this.serialPort.Close();
                        this.comIndex++;
                        this.Estat = 1;
                    }
                    break;
                case 4:
                    this.Estat = 5;
                    break;
                // Sends boot command 0 and polls the port directly for a 0x2c byte. It resends
                // every 0x1f4 = 500 ms, and after six resends it gives up by returning to state 3.
                case 5:
                    System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                    stopwatch.Start();
                    int retries = 0;
                    this.textMessages.AppendText("Boot Mode \r\n");
                    this.PunterProg = 0;
                    this.EnviaBoot8(0, 0);
                    this.timer1.Stop();
                    this.Ack = 0;
                    stopwatch.Restart();
                    while (this.Ack == 0)
                    {
                        if (0 < this.serialPort.BytesToRead)
                        {
                            if (((byte)this.serialPort.ReadByte()) == 0x2c)
                            {
                                this.Ack = 1;
                            }
                            System.Threading.Thread.Sleep(1);
                        }
                        Application.DoEvents();
                        this.elapsed_time = stopwatch.ElapsedMilliseconds;
                        if (this.elapsed_time > 0x1f4)
                        {
                            this.EnviaBoot8(0, 0);
                            this.textMessages.AppendText("Reconnecting.DO NOT DISCONNECT!!!\r\n");
                            stopwatch.Restart();
                            retries++;
                            if (retries > 5)
                            {
                                this.Estat = 3;
                                this.Ack = 1;
                            }
                        }
                    }
                    if (this.Estat != 3)
                    {
                        this.Estat = 6;
                    }
                    break;
                case 6:
                    // A 600 ms interval for the rest of the boot sequence.
                    this.timer1.Interval = 600;
                    this.textMessages.AppendText("Erasing\r\n");
                    this.textMessages.AppendText("Programming.DO NOT DISCONNECT!!!\r\n");
                    this.Estat = 7;
                    break;
                // Writes 240 blocks of 32 words via EnviaBoot8 command 1, waiting after each for a
                // 0x37 byte. A block is resent every 500 ms with no retry limit. Progress at the
                // last block, 0x1de0 = 7648, is 7648·10000 / 7680 = 9958.
                case 7:
                    System.Diagnostics.Stopwatch stopwatch2 = new System.Diagnostics.Stopwatch();
                    stopwatch2.Start();
                    this.PunterProg = 0;
                    while (this.PunterProg < this.MaxRom)
                    {
                        this.Ack = 0;
                        this.EnviaBoot8(1, this.PunterProg);
                        this.progressBar.Value = (this.PunterProg * this.progressBar.Maximum) / (this.MaxRom + 1);
                        stopwatch2.Restart();
                        while (this.Ack == 0)
                        {
                            if (0 < this.serialPort.BytesToRead)
                            {
                                if (((byte)this.serialPort.ReadByte()) == 0x37)
                                {
                                    this.Ack = 1;
                                }
                                System.Threading.Thread.Sleep(1);
                            }
                            Application.DoEvents();
                            this.elapsed_time = stopwatch2.ElapsedMilliseconds;
                            if (this.elapsed_time > 0x1f4)
                            {
                                this.EnviaBoot8(1, this.PunterProg);
                                this.textMessages.AppendText("Reconnecting.DO NOT DISCONNECT!!!\r\n");
                                stopwatch2.Restart();
                            }
                        }
                        this.PunterProg += 0x20;
                    }
                    this.Estat = 9;
                    break;
                case 9:
                    this.textMessages.AppendText("\r\n");
                    this.textMessages.AppendText("Finished! You can disconnect the device\r\n");
                    // Boot command 3 is sent as a 16-bit record and is not acknowledged.
                    this.EnviaBoot16(3, 0);//termina
                    this.Estat = 10;
                    this.timer1.Interval = 0x3e8;
                    this.progressBar.Value = this.progressBar.Maximum;
                    break;
                case 10:
                    this.serialPort.Close();
                    this.Estat = 11;
                    break;
                case 11:
                    if (MessageBox.Show("Update finished", "IxviTro", MessageBoxButtons.OK, MessageBoxIcon.Asterisk) == DialogResult.OK)
                    {
                        this.Close();
                    }
                    break;
                // Reads 2033 blocks with DemanaMem, stepping the address by 0x40. From each reply
                // it writes 69 bytes, BufDecript[5..73], so a full copy is 2033 × 69 = 140277
                // bytes. Progress at the last block is 130048·1000 / 13012 = 9994.
                case 20:
                    {
                        byte[] buffer = new byte[0x45];
                        SaveFileDialog dialog = new SaveFileDialog();
                        dialog.Title = "Save As...";
                        dialog.Filter = "Binary File (*.bin)|*.bin";
                        string str = System.IO.Path.GetTempPath() + @"\FQUL";
                        dialog.InitialDirectory = str;
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            FileStream output = new FileStream(dialog.FileName, FileMode.Create);
                            BinaryWriter writer = new BinaryWriter(output);
                            for (int i = 0; i < this.totalmem; i += 0x40)
                            {
                                this.progressBar.Value = (i * 0x3e8) / ((this.totalmem / 10) + 1);
                                this.NovaTrama = 0;
                                this.DemanaMem(i, 0x83);
                                this.WaitForAnswer();
                                // A block with no reply within WaitForAnswer's limit stops the
                                // copy. The file keeps the blocks already written.
                                if (this.NovaTrama == 0)
                                {
                                    this.textMessages.AppendText("Error: The device does not answer!!!\r\n");
                                    break;
                                }
                                for (int j = 0; j < 0x45; j++)
                                {
                                    buffer[j] = this.BufDecript[j + 5];
                                }
                                writer.Write(buffer);
                            }
                            output.Close();
                            writer.Close();
                            if (this.NovaTrama != 0 && MessageBox.Show("Program copy finished", "IxviTro", MessageBoxButtons.OK, MessageBoxIcon.Asterisk) == DialogResult.OK)
                            {
                                this.Estat = 3;
                            }
                        }
                        this.Estat = 3;
                        break;
                    }
                // Sends command 2 and waits. Then, while each reply arrives, it sends command 3
                // plus the next 69 file bytes as a 70-byte payload. Finally it sends command 4
                // without waiting. The loop condition on NovaTrama means the erase reply gates the
                // first block and any missing reply ends the loop.
                case 0x15:
                    {
                        OpenFileDialog dialog = new OpenFileDialog();
                        dialog.Title = "Open File...";
                        dialog.Filter = "Binary File (*.bin)|*.bin";
                        string str = System.IO.Path.GetTempPath() + @"\FQUL";
                        dialog.InitialDirectory = str;
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            FileStream input = new FileStream(dialog.FileName, FileMode.Open);
                            BinaryReader reader = new BinaryReader(input);
                            this.textMessages.AppendText("Erasing...\r\n");
                            this.NovaTrama = 0;
                            this.BufTX[0] = 2;
                            this.BufTX[1] = 0;
                            this.BufTX[2] = 0;
                            this.BufTX[3] = 0;
                            this.Transmet(0x83, 4);
                            this.WaitForAnswer();
                            this.textMessages.AppendText("Programming...\r\n");
                            for (int i = 0; i < this.totalmem && this.NovaTrama != 0; i += 0x40)
                            {
                                this.progressBar.Value = (i * 0x3e8) / ((this.totalmem / 10) + 1);
                                this.NovaTrama = 0;
                                byte[] datpc = reader.ReadBytes(0x45);
                                this.BufTX[0] = 3;
                                for (int j = 0; j < 0x45; j++)
                                {
                                    this.BufTX[j + 1] = datpc[j];
                                }
                                this.Transmet(0x83, 70);
                                this.WaitForAnswer();
                            }
                            input.Close();
                            reader.Close();
                            if (this.NovaTrama == 0)
                            {
                                this.textMessages.AppendText("Error: The device does not answer!!!\r\n");
                                this.Estat = 3;
                                break;
                            }
                            this.NovaTrama = 0;
                            this.BufTX[0] = 4;
                            this.BufTX[1] = 0;
                            this.BufTX[2] = 0;
                            this.BufTX[3] = 0;
                            this.Transmet(0x83, 4);
                            if (MessageBox.Show("Program copy finished", "IxviTro", MessageBoxButtons.OK, MessageBoxIcon.Asterisk) == DialogResult.OK)
                            {
                                this.Estat = 3;
                            }
                        }
                        this.Estat = 3;
                        break;
                    }
                // Requests 528 sets (0x5dc0 to 0x5fcf). The first request uses set number 0 rather
                // than 0x5dc0. Progress runs from 24000·1000 / 2453 = 9783 to 9998.
                case 0x17:
                    {
                        byte[] record = new byte[0x100];
                        int numSet;
                        int started = 0;
                        SaveFileDialog dialog = new SaveFileDialog();
                        dialog.Title = "Save Measures As...";
                        dialog.Filter = "CSV File (*.csv)|*.csv";
                        string str = System.IO.Path.GetTempPath() + @"\FQUL";
                        dialog.InitialDirectory = str;
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            FileStream stream = new System.IO.FileStream(dialog.FileName, System.IO.FileMode.Create);
                            using (StreamWriter Writer = new System.IO.StreamWriter(stream))
                            {
                                for (numSet = 0x5dc0; numSet < 0x5fd0; numSet++)
                                {
                                    this.progressBar.Value = (numSet * 0x3e8) / 0x995;
                                    this.NovaTrama = 0;
                                    if (started == 0)
                                    {
                                        this.DemanaMesura(0, 0x83);
                                        started = 1;
                                    }
                                    else
                                    {
                                        // Clears the previous reply so bytes from a longer earlier
                                        // frame cannot leak into this record.
                                        for (int i = 0; i < 0x100; i++)
                                        {
                                            this.BufDecript[i] = 0;
                                            record[i] = 0;
                                        }
                                        this.DemanaMesura(numSet, 0x83);
                                    }
                                    this.WaitForAnswer();
                                    if (this.NovaTrama == 0)
                                    {
                                        this.textMessages.AppendText("Error: The device does not answer!!!\r\n");
                                        break;
                                    }
                                    // Copies the payload after the 5-byte header. BufDecript[2] −
                                    // 5 bytes, the frame length minus the header, are written raw
                                    // to the file.
                                    for (int j = 0; (j < this.BufDecript[2]) && ((j + 5) < this.BufDecript.Length); j++)
                                    {
                                        record[j] = this.BufDecript[j + 5];
                                    }
                                    stream.Write(record, 0, this.BufDecript[2] - 5);
                                }
                            }
                            stream.Close();
                            if (this.NovaTrama != 0 && MessageBox.Show("Finished downloading measures", "Velrara", MessageBoxButtons.OK, MessageBoxIcon.Asterisk) == DialogResult.OK)
                            {
                                this.Estat = 3;
                            }
                        }
                        this.Estat = 3;
                        break;
                    }
                case 0x18:
                    break;
            }
            this.timer1.Start();
        }

        /// <summary>
        /// Pumps the UI message loop until the receive handler sets NovaTrama or 0x2710 = 10000 ms
        /// pass. Callers tell the two apart by checking NovaTrama afterwards.
        /// </summary>
        private void WaitForAnswer()
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (this.NovaTrama == 0 && stopwatch.ElapsedMilliseconds < 0x2710)
            {
                Application.DoEvents();
            }
        }
    }
}
