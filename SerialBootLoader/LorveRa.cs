/*
 * Drives a device over a serial port: binary commands are framed with a header, length, fixed
 * byte, command code and XOR checksum, and data is written in blocks of at most 64 bytes, each
 * read back and compared before the next is sent. SerialBootLoader keeps one SerialPort, created
 * by Open or handed in through SetSerialPort, and every send and read method uses it. The 1 s read
 * timeout set in Open is what turns a silent device into an exception, which the retry loops
 * catch; isCancel lets those loops stop, and progress is updated for a caller to poll. SlaveSetup
 * sends text commands (SET, GET, HIT) through members of its base class, each time connecting,
 * writing, waiting a fixed time, checking the reply and closing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;


namespace SerialBootLoader
{
    /// <summary>
    /// Until Open or SetSerialPort has run, serialPort is null and every command method throws a
    /// NullReferenceException.
    /// </summary>
    class SerialBootLoader
    {
        /// <summary>
        /// A request frame is CMD_HEADER, data length, CMD_CMD1, command code, data, checksum; a
        /// read reply echoes the code with CMD_READ_MASK set, so it carries 0x82.
        /// </summary>
        const Byte CMD_HEADER = 0xfe;
        const Byte CMD_CMD1 = 0x4d;
        const Byte CMD_RECVSIZE = 0x06;

        const Byte CMD_WRITE = 0x01;
        const Byte CMD_READ = 0x02;
        const Byte CMD_ENABLE = 0x03;
        const Byte CMD_HANDSHAKE = 0x04;
        const Byte CMD_REBOOT = 0x10;

        const Byte CMD_READ_SUCCESS = 0x00;
        const Byte CMD_READ_MASK = 0x80;


        /// <summary>
        /// A write block starts with two bytes, page then address, followed by up to
        /// CMD_SPLITDATASIZE data bytes, so a full block is 66 bytes and still fits the one-byte
        /// length field.
        /// </summary>
        const Byte CMD_ADDR_LEN = 0x02;
        const Byte CMD_SPLITDATASIZE = 64;
        const int CMD_DATASIZE_MAX = 3947072;

        const Byte CMD_PAGE_INCREMENT = 0x10;
        const Byte CMD_PAGE_MAX = 0xf0;


        private SerialPort serialPort;
        public bool isOpen;
        public Double progress;
        public bool isCancel;

        /// <summary>
        /// The checksum is the XOR of every byte after the header. For an empty CMD_ENABLE request
        /// the frame is FE 00 4D 03 4E, since 00^4D^03 = 4E.
        /// </summary>
        private Byte[] BuildCommandBuffer(Byte cmd, Byte[] data)
        {
            List<Byte> list = new List<Byte>();

            Byte checksum = 0;


            list.Add(CMD_HEADER);
            // Data longer than 255 bytes would be truncated by this cast; callers here send at
            // most 66.
            list.Add((Byte)data.Length);
            list.Add(CMD_CMD1);

            list.Add(cmd);

            for (int i = 0; i < data.Length; i++)
            {
                list.Add(data[i]);
            }

            for (int i = 1; i < list.Count; i++)
            {
                checksum ^= list[i];
            }

            list.Add(checksum);


            return list.ToArray();
        }


        /// <summary>
        /// Sends a read request for one page/address and parses the reply byte by byte, retrying
        /// until the reply is well formed or isCancel is set. In the second case it returns null.
        /// </summary>
        private Byte[] ReadData(Byte page, Byte addr)
        {
            Byte[] writeparam = { page, addr };
            Byte[] writebuffer = BuildCommandBuffer(CMD_READ, writeparam);
            while (isCancel == false)
            {
                Byte checksum = 0;
                try
                {
                    serialPort.Write(writebuffer, 0, writebuffer.Length);

                    if (serialPort.ReadByte() != CMD_HEADER) throw new System.Exception();
                    // The length byte counts the status byte plus the data, so the array is one
                    // shorter. A length of 0 gives a negative size, which throws and is retried
                    // like a timeout.
                    Byte[] data = new Byte[serialPort.ReadByte() - 1];
                    checksum ^= (Byte)(data.Length + 1);
                    if (serialPort.ReadByte() != CMD_CMD1) throw new System.Exception();
                    checksum ^= CMD_CMD1;
                    if (serialPort.ReadByte() != (CMD_READ_MASK | CMD_READ)) throw new System.Exception();
                    checksum ^= (CMD_READ_MASK | CMD_READ);
                    // The status byte is not folded into the checksum; because it must be 0x00,
                    // XORing it would not change the result anyway.
                    if (serialPort.ReadByte() != CMD_READ_SUCCESS) throw new System.Exception();
                    for (int j = 0; j < data.Length; j++)
                    {
                        data[j] = (Byte)serialPort.ReadByte();
                        checksum ^= data[j];
                    }
                    if (checksum != serialPort.ReadByte()) throw new System.Exception();

                    return data;
                }
                catch
                {
                    AppendLog("ERROR:Timeout\r\n");

                    // Whatever is left in the receive buffer is discarded so the next attempt
                    // starts at a fresh header rather than mid-frame.
                    string recvbuff = this.serialPort.ReadExisting();

                    Console.Write("recv buff clear" + recvbuff);
                    AppendLog("recv buff clear" + recvbuff + "\r\n");

                    Thread.Sleep(10);


                    continue;
                }
            }

           


            return null;
        }


        /// <summary>
        /// Writes a prepared frame and waits for exactly CMD_RECVSIZE reply bytes. Timeouts cause
        /// the whole frame to be resent after 1 s, until it succeeds or isCancel is set.
        /// </summary>
        private void SendData(Byte[] snddata)
        {
            while (isCancel == false)
            {
                try
                {
                    Byte[] recvbuff = new Byte[CMD_RECVSIZE];
                    serialPort.Write(snddata, 0, snddata.Length);

                    AppendLog("SND:" + BitConverter.ToString(snddata) + "\r\n");

                    // The reply is only logged; its content is not checked here.
                    for (int i = 0; i < CMD_RECVSIZE; i++)
                    {
                        recvbuff[i] = (Byte)serialPort.ReadByte();
                    }

                    AppendLog("RCV:" + BitConverter.ToString(recvbuff) + "\r\n");
                }
                catch
                {
                    AppendLog("ERROR:Timeout(SendData)\r\n");

                    Thread.Sleep(1000);

                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Splits data into blocks, writes each with its page/address, then reads it back and
        /// throws if any byte differs. Empty data sends nothing.
        /// </summary>
        public void SendWriteCMD(Byte[] data)
        {
            long cnt = 0;

            Byte work_page = 0;
            Byte work_addr = 0;




            int remaining;

            if (data.Length > CMD_DATASIZE_MAX)
            {
                throw new System.Exception();
            }



            progress = 0;
            Byte[] writeparam;

            // The first block is full-sized unless the whole input fits in one. For 40 bytes the
            // buffer is 42.
            if (data.Length > CMD_SPLITDATASIZE)
            {
                writeparam = new Byte[CMD_SPLITDATASIZE + CMD_ADDR_LEN];         // 64byte + addr data
            }
            else
            {
                writeparam = new Byte[CMD_ADDR_LEN + data.Length];  //データの長さだけ	
            }

            for (long i = 0; i < data.Length; i++)
            {
                writeparam[(cnt + CMD_ADDR_LEN)] = data[i];
                cnt++;

                // Computed before the byte is sent, from the index of the byte just copied.
                progress = (Double)i / data.Length * 100;


                if (isCancel)
                {
                    throw new System.Exception();
                }


                // The buffer is full, so the block is sent now.
                if (cnt >= writeparam.Length - CMD_ADDR_LEN)
                {
                    writeparam[0] = work_page;
                    writeparam[1] = work_addr;

                    SendData(BuildCommandBuffer(CMD_WRITE, writeparam));

                    Byte[] readdata = ReadData(work_page, work_addr);
                    if (readdata == null)
                    {
                        break;
                    }

                    // The comparison starts at index 0, so the read reply must begin with the same
                    // page and address bytes before the data.
                    for (long j = 0; j < writeparam.Length; j++)
                    {
                        if (writeparam[j] != readdata[j])
                        {
                            throw new System.Exception();
                        }
                    }

                    // The page steps 0x00, 0x10 … 0xF0; after 0xF0 it returns to 0 and the address
                    // goes up by one, so the block after page F0 address 0 is page 00 address 1.
                    if (work_page < CMD_PAGE_MAX)
                    {
                        work_page += CMD_PAGE_INCREMENT;
                    }
                    else
                    {
                        work_page = 0;
                        work_addr += 1;
                    }


                    // Sizes the next buffer from what is left. For 150 bytes: at i=63, 86 remain
                    // (buffer 66); at i=127, 22 remain (buffer 24); at i=149, 0 remain and the
                    // loop ends.
                    remaining = data.Length - (int)i - 1;
                    if (remaining > CMD_SPLITDATASIZE)
                    {
                        writeparam = new Byte[CMD_SPLITDATASIZE + CMD_ADDR_LEN];         // 64byte + addr data
                    }
                    else
                    {
                        writeparam = new Byte[CMD_ADDR_LEN + remaining];  //データの長さだけ	
                    }
                    cnt = 0;
                }
            }
        }

        /// <summary>
        /// Sends the text line "LOAD", discards whatever the device answers within 200 ms, then
        /// pauses another second before returning.
        /// </summary>
        public void SendLoadCMD()
        {
            serialPort.Write("LOAD\r\n");

            Thread.Sleep(200);

            serialPort.ReadExisting();

            Thread.Sleep(1000);
        }
        public void SendBootLoaderCMD()
        {
            // Written as a raw single byte, without the framing of BuildCommandBuffer.
            Byte[] writeparam = { 0xf8 };
            serialPort.Write(writeparam, 0, writeparam.Length);
        }
        public void SendRebootCMD()
        {
            // One zero data byte, so the frame length field is 1.
            Byte[] writeparam = new Byte [1];
            SendData(BuildCommandBuffer(CMD_REBOOT, writeparam));
        }
        public void SendHandShakeCMD()
        {
            Byte[] writeparam = { 0x02 };
            SendData(BuildCommandBuffer(CMD_HANDSHAKE, writeparam));
        }
        public void SendEnableCMD()
        {
            Byte[] writeparam = new Byte[0];
            SendData(BuildCommandBuffer(CMD_ENABLE, writeparam));
        }



        /// <summary>
        /// Only replaces the port; isOpen and the read timeout are left as the given port has them.
        /// </summary>
        public void SetSerialPort(SerialPort sp)
        {
            serialPort = sp;
        }
        public void Open(string portname)
        {
            AppendLog(portname +  " Open\r\n");
           
            //シリアルポート
            serialPort =  new SerialPort(portname, 115200, Parity.None, 8, StopBits.One);

            serialPort.Open();
            // This 1000 ms timeout makes ReadByte throw when the device stays silent, which drives
            // the retries in ReadData and SendData.
            serialPort.ReadTimeout = 1000;

            isOpen = true;

        }

        public void Close()
        {
            serialPort.Close();
            AppendLog(serialPort.PortName + " Close\r\n");
            isOpen = false;

        }

        /// <summary>
        /// 文字列を書き込む
        /// </summary>
        /// <param name="data">書き込む文字列</param>
        public void Write(string data)
        {

            serialPort.Write(data);

        }

        /// <summary>
        /// バイト配列を書き込む
        /// </summary>
        /// <param name="buffer">書き込むデータ</param>
        public void Write(byte[] buffer, int offset, int count)
        {
            serialPort.Write(buffer, offset, count);
        }



        /// <summary>
        /// シリアルポートからデータを読み出す
        /// </summary>
        /// <returns>読み出した文字列</returns>
        public string Read()
        {

            // Returns only what is already buffered and does not wait for more.
            return serialPort.ReadExisting();

        }

        /// <summary>
        /// UARTから1行分文字列を読み出す
        /// </summary>
        /// <returns>読み出した文字列</returns>
        public string ReadLine()
        {

           // Blocks until a newline arrives or the read timeout expires.
           return serialPort.ReadLine();

        }

        /// <summary>
        /// Prefixes a millisecond timestamp and writes to the console and to log.txt in the working
        /// directory; any exception, such as a locked file, is swallowed.
        /// </summary>
        public void AppendLog(String text)
        {   
            //file output
            try
            {
                text = "[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "] " + text;
                Console.Write(text);
                System.IO.File.AppendAllText("./log.txt", text);
            }
            catch
            {
                return;
            }
        }
    }
}

namespace SerialBootLoader
{
    /// <summary>
    /// Relies on Connect, Write, Read, Close and PAN_MAX inherited from SerialSetting.
    /// </summary>
    class SlaveSetup : SerialSetting
    {
        // 割り当て文字列
        const String SET_COMMAND = "SET";
        const String GET_COMMAND = "GET";
        const String HIT_COMMAND = "HIT,1";
        const String CRLF_COMMAND = "\r\n";

        /// <summary>
        /// 無線設定
        /// </summary>
        public void SetSetting(int ch, int pan, int id)
        {
            bool ret = false;


            System.Console.WriteLine(id);
            if (ch < 1 || ch > 16)
            {
                throw new System.Exception("ch");
            }

            if (pan < 1 || pan > PAN_MAX)
            {
                throw new System.Exception("pan");
            }

            if (id < 1 || id > 16)
            {
                throw new System.Exception("id");
            }

            // User values are 1-based; the device gets ch+10 and pan-1. SetSetting(1, 1, 5) sends
            // "SET,11,0,5\r\n".
            ch = ch + 10; //11-26
            pan = pan - 1;

            Connect();
            this.Write(SET_COMMAND + "," + ch.ToString() + "," + pan.ToString() + "," + id.ToString() + CRLF_COMMAND);
            Thread.Sleep(200);

            // Only an exact "ACK\r\n" counts as success; a partial or extra-text reply fails.
            if (this.Read() == "ACK\r\n") {
                ret = true;
            }
            // The port is closed before the failure is thrown.
            Close();

            if( ret == false ) {
                throw new System.Exception("ack");
            }

            return;
        }

        /// <summary>
        /// 無線設定を読み出す
        /// </summary>
        public string[] GetSetting()
        {
            bool ret = false;

            if(Connect() == false) {
                throw new System.Exception("connect");
            }     
            Write( GET_COMMAND + CRLF_COMMAND );                   
            Thread.Sleep(500);

            // A reply such as "GET 11,0,5\r\n" splits into GET, 11, 0, 5 and a trailing "\n"; the
            // whole array, including GET at index 0, is returned.
            var data = Read().Split(new char[] { ' ', ',', '\r' });

            if (data[0] == GET_COMMAND) {
                ret = true;
            }

            Close();


            if (ret == false) {
                throw new System.Exception("ack");
            }

            return data;
        }


        /// <summary>
        /// 無線動作テスト
        /// </summary>
        public void HitTest()
        {
            bool ret = false;

            if (Connect() == false) {
                throw new System.Exception("connect");
            }

            // Sends "HIT,1" and treats the exact reply "ACK\r\n" within 200 ms as a pass.
            Write( HIT_COMMAND + CRLF_COMMAND );
            Thread.Sleep(200);

            // 正しく応答するか
            if (Read() == "ACK\r\n")
            {
                ret = true;
            }


            Close();

            if (ret == false) {
                throw new System.Exception("ack");
            }
        }
    }
}
