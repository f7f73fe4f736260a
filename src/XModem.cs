/*
 * Implements the sending and receiving sides of XMODEM on one SerialPort passed in by the caller.
 * XModemTransmit waits for the receiver's opening byte, picks CRC or checksum packets from it,
 * then sends each 128-byte block through Send, which repeats it until ACK, and finishes with EOT.
 * XModemReceive opens with 'C', checks and acknowledges each packet and rebuilds the data with
 * trailing padding removed. Both synchronous methods turn timeouts, I/O errors and a closed port
 * into XModemResult.Failed, and the Async variants run them on a new thread and raise the
 * completion events there.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace FEZPanel
{
    /// <summary>
    /// XMODEM over the device's serial port: 128-byte blocks, CRC-16 when the receiver opens with
    /// 'C' and an 8-bit checksum when it opens with NAK. Waiting for the remote ends after the
    /// port's read timeout.
    /// </summary>
    public class XModem
    {
        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte CAN = 0x18;
        private const byte SUB = 0x1A;
        private const byte CRC = (byte)'C';
        private const int BlockSize = 128;
        /// <summary>
        /// Limit for writes of one packet in Send and for consecutive bad packets in XModemReceive.
        /// </summary>
        private const int MaxTries = 10;

        private SerialPort _Port;

        public event ProgressChangedEventHandler PacketSent;
        public event TransmitCompleteEventHandler TransmitComplete;
        public event ReceiveCompleteEventHandler ReceiveComplete;

        public XModem(SerialPort port)
        {
            _Port = port;
        }

        public XModemResult XModemTransmit(byte[] data)
        {
            try
            {
                int start;
                do
                {
                    // Bytes other than 'C', NAK or CAN are skipped; if none arrives, ReadByte's
                    // timeout ends the transfer as Failed.
                    start = _Port.ReadByte();
                    if (start == CAN)
                        return XModemResult.CancelledByRemote;
                } while (start != CRC && start != NAK);

                // Rounds up: 300 bytes give (300 + 127) / 128 = 3 blocks, the last holding 44
                // bytes; empty data gives 0 blocks and only EOT is sent.
                int blocks = (data.Length + BlockSize - 1) / BlockSize;
                for (int block = 0; block < blocks; block++)
                {
                    // 133 bytes in CRC mode (SOH, block number, its complement, 128 data bytes,
                    // two CRC bytes), 132 with the one-byte checksum.
                    byte[] packet = new byte[start == CRC ? BlockSize + 5 : BlockSize + 4];
                    packet[0] = SOH;
                    // Block numbers start at 1 and wrap through the byte cast, so the 256th block
                    // is numbered 0; the next byte holds 255 minus the number.
                    packet[1] = (byte)(block + 1);
                    packet[2] = (byte)(255 - packet[1]);
                    int length = Math.Min(BlockSize, data.Length - block * BlockSize);
                    Array.Copy(data, block * BlockSize, packet, 3, length);
                    // The short last block is padded with SUB up to 128 bytes; for 300 bytes that
                    // is 84 padding bytes.
                    for (int i = 3 + length; i < 3 + BlockSize; i++)
                        packet[i] = SUB;
                    if (start == CRC)
                    {
                        // Both CRC and checksum cover only the 128 data bytes; the CRC goes high
                        // byte first.
                        ushort crc = Crc16(packet, 3, BlockSize);
                        packet[BlockSize + 3] = (byte)(crc >> 8);
                        packet[BlockSize + 4] = (byte)crc;
                    }
                    else
                        packet[BlockSize + 3] = Checksum(packet, 3, BlockSize);

                    XModemResult result = Send(packet, 0, packet.Length);
                    if (result != XModemResult.Success)
                        return result;
                    // Percent of blocks sent, rounded down: with 3 blocks the reports are 33, 66
                    // and 100.
                    if (PacketSent != null)
                        PacketSent(this, new ProgressChangedEventArgs((block + 1) * 100 / blocks, null));
                }
                return Send(new byte[] { EOT }, 0, 1);
            }
            catch (Exception e) when (e is TimeoutException || e is IOException || e is InvalidOperationException)
            {
                return XModemResult.Failed;
            }
        }

        /// <summary>
        /// Sends a block, or EOT, until the remote ACKs it.
        /// </summary>
        private XModemResult Send(byte[] packet, int offset, int count)
        {
            // Any reply other than ACK or CAN, such as NAK, causes the same bytes to be written
            // again; after 10 writes without ACK the result is TransmissionError.
            for (int tries = 0; tries < MaxTries; tries++)
            {
                _Port.Write(packet, offset, count);
                int answer = _Port.ReadByte();
                if (answer == ACK)
                    return XModemResult.Success;
                if (answer == CAN)
                    return XModemResult.CancelledByRemote;
            }
            return XModemResult.TransmissionError;
        }

        public void XModemTransmitAsync(byte[] data)
        {
            new Thread(delegate()
            {
                // The event fires on this worker thread, not on the caller's.
                XModemResult result = XModemTransmit(data);
                if (TransmitComplete != null)
                    TransmitComplete(this, new TransmitCompleteEventArgs(result));
            }).Start();
        }

        public XModemResult XModemReceive(out byte[] data)
        {
            data = null;
            MemoryStream received = new MemoryStream();
            // Block numbers are byte-sized, so expected wraps from 255 to 0 like the sender's
            // numbering.
            byte expected = 1;
            int errors = 0;
            try
            {
                // Writing 'C' asks the sender for CRC mode; this receiver only checks CRC packets.
                _Port.Write(CRC);
                while (true)
                {
                    int header = _Port.ReadByte();
                    if (header == CAN)
                        return XModemResult.CancelledByRemote;
                    if (header == EOT)
                    {
                        _Port.Write(ACK);
                        break;
                    }

                    // Holds everything after the header: block number, complement, 128 data bytes
                    // and two CRC bytes, so data sits at 2 to 129 and the CRC at 130 and 131; Read
                    // can return fewer bytes than asked, hence the loop.
                    byte[] packet = new byte[BlockSize + 4];
                    if (header == SOH)
                        for (int read = 0; read < packet.Length; )
                            read += _Port.Read(packet, read, packet.Length - read);

                    ushort crc = (ushort)(packet[BlockSize + 2] << 8 | packet[BlockSize + 3]);
                    // A wrong header, complement or CRC is answered with NAK after the input
                    // buffer is discarded; errors counts such packets since the last accepted
                    // block and the tenth ends the transfer.
                    if (header != SOH || packet[0] != (byte)(255 - packet[1]) || crc != Crc16(packet, 2, BlockSize))
                    {
                        if (++errors == MaxTries)
                            return XModemResult.TransmissionError;
                        _Port.DiscardInBuffer();
                        _Port.Write(NAK);
                        continue;
                    }

                    // A new block is stored and resets errors; a repeat of the previous block, as
                    // after a lost ACK, is ACKed again but not stored; any other number cancels
                    // the transfer.
                    if (packet[0] == expected)
                    {
                        received.Write(packet, 2, BlockSize);
                        expected++;
                        errors = 0;
                    }
                    else if (packet[0] != (byte)(expected - 1))
                    {
                        _Port.Write(CAN);
                        return XModemResult.OutOfSync;
                    }
                    _Port.Write(ACK);
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException || e is InvalidOperationException)
            {
                return XModemResult.Failed;
            }

            // All trailing SUB bytes are removed, which strips the padding of the last block; data
            // stays null on every failure path because it is only assigned here.
            byte[] bytes = received.ToArray();
            int length = bytes.Length;
            while (length > 0 && bytes[length - 1] == SUB)
                length--;
            data = new byte[length];
            Array.Copy(bytes, data, length);
            return XModemResult.Success;
        }

        public void XModemReceiveAsync()
        {
            new Thread(delegate()
            {
                byte[] data;
                XModemResult result = XModemReceive(out data);
                // data is null unless the result is Success.
                if (ReceiveComplete != null)
                    ReceiveComplete(this, new ReceiveCompleteEventArgs(result, data));
            }).Start();
        }

        private static ushort Crc16(byte[] buffer, int offset, int count)
        {
            // CRC-16 with polynomial 0x1021 and start value 0, shifting most significant bit first
            // as XMODEM-CRC does.
            ushort crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(buffer[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)(crc << 1 ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        private static byte Checksum(byte[] buffer, int offset, int count)
        {
            int sum = 0;
            for (int i = offset; i < offset + count; i++)
                sum += buffer[i];
            // Only the low 8 bits of the sum are kept.
            return (byte)sum;
        }
    }
}
