/*
 * Probes a board on a serial port: each method opens the port if needed, returning an empty result
 * if that fails, clears pending input, sends one command character, waits 80 ms and inspects
 * whatever text has arrived.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace FEZPanel
{
    public enum Chipset:byte
    {
        None = 0,
        USBizi = 1,
        EMX = 2,
        EM = 3,
        ChipWorkX = 4
    }

    public static class Extensions
    {
        public static void Write(this SerialPort port, byte b)
        {
            port.Write(new byte[] { b }, 0, 1);
        }

        public static Chipset GetChipset(this SerialPort port) {
            if (!port.IsOpen)
                try { port.Open(); }
                catch { return Chipset.None; }

            // Clearing stale input first lets ReadExisting see only this command's reply; a reply
            // arriving after the 80 ms wait is missed.
            port.DiscardInBuffer();
            port.Write("N");
            Thread.Sleep(80);

            string resp = port.ReadExisting();

            // The USBizi text is tested first; any other reply over two characters containing "BL"
            // counts as EMX, so EM and ChipWorkX are never returned here.
            if(resp.Contains("Hardware Info: U1"))
                return Chipset.USBizi;
            else if (resp.Length > 2 && resp.Contains("BL"))
                return Chipset.EMX;
            else
                return Chipset.None;
        }

        public static string GetLoaderVersion(this SerialPort port)
        {
            if (!port.IsOpen)
                try { port.Open(); }
                catch { return ""; }

            port.DiscardInBuffer();
            port.Write("V");
            Thread.Sleep(80);

            // A reply shorter than four characters, or none, gives no version.
            try { return port.ReadExisting().Substring(0,4); }
            catch { return ""; }
        }

        public static bool IsFEZ(this SerialPort port)
        {
            if (!port.IsOpen)
                try { port.Open(); }
                catch { return false; }
            
            port.DiscardInBuffer();
            port.Write("Q");
            Thread.Sleep(80);

            return port.ReadExisting().Contains("BL");
        }
    }

}
