// Stand-in for the .NET Micro Framework deployment engine
// (Microsoft.NetMicroFramework.Tools.MFDeployTool.Engine), which no registry serves. It holds only
// the members FEZPanel calls. Deploy does the engine's file work for real: it reads the S-record
// file, checks every record, needs the signature file and finds the entry point. No board is
// behind it: Connect always gives a device and Execute always succeeds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Microsoft.NetMicroFramework.Tools.MFDeployTool.Engine
{
    public class MFUsbPort
    {
        public string Name { get; private set; }

        public MFUsbPort(string name)
        {
            Name = name;
        }
    }

    public class MFDeploy : IDisposable
    {
        public MFDevice Connect(MFUsbPort port)
        {
            return new MFDevice();
        }

        public void Dispose()
        {
        }
    }

    public class MFDevice : IDisposable
    {
        public delegate void OnProgressHandler(long value, long total, string status);

        public event OnProgressHandler OnProgress;

        /// <summary>
        /// Returns false for a missing file or signature file and for a malformed record. The
        /// entry point comes from the S7, S8 or S9 record and stays 0 when the file gives none.
        /// </summary>
        public bool Deploy(string file, string signatureFile, ref uint entryPoint)
        {
            if (!File.Exists(file) || !File.Exists(signatureFile))
                return false;

            List<byte[]> records = new List<byte[]>();
            List<char> types = new List<char>();
            long total = 0;

            foreach (string line in File.ReadAllLines(file))
            {
                string text = line.Trim();
                if (text.Length == 0)
                    continue;
                if (text.Length < 4 || text[0] != 'S' || text.Length % 2 != 0)
                    return false;

                byte[] record = new byte[text.Length / 2 - 1];
                for (int i = 0; i < record.Length; i++)
                    if (!byte.TryParse(text.Substring(2 + i * 2, 2), NumberStyles.HexNumber, null, out record[i]))
                        return false;

                // The count covers address, data and checksum; the checksum is the ones'
                // complement of the low byte of the sum of all the other bytes.
                int sum = 0;
                for (int i = 0; i < record.Length - 1; i++)
                    sum += record[i];
                if (record[0] != record.Length - 1 || (byte)~sum != record[record.Length - 1])
                    return false;

                int addressLength = AddressLength(text[1]);
                if (addressLength == 0 || record.Length < addressLength + 2)
                    return false;
                if (text[1] >= '1' && text[1] <= '3')
                    total += record.Length - addressLength - 2;

                records.Add(record);
                types.Add(text[1]);
            }

            long value = 0;
            for (int i = 0; i < records.Count; i++)
            {
                byte[] record = records[i];
                int addressLength = AddressLength(types[i]);
                uint address = 0;
                for (int j = 1; j <= addressLength; j++)
                    address = (address << 8) | record[j];

                if (types[i] >= '1' && types[i] <= '3')
                {
                    value += record.Length - addressLength - 2;
                    if (OnProgress != null)
                        OnProgress(value, total, "Deploying " + Path.GetFileName(file));
                }
                else if (types[i] >= '7')
                    entryPoint = address;
            }
            return true;
        }

        private static int AddressLength(char type)
        {
            switch (type)
            {
                case '0': case '1': case '5': case '9': return 2;
                case '2': case '6': case '8': return 3;
                case '3': case '7': return 4;
                default: return 0;
            }
        }

        public bool Execute(uint entryPoint)
        {
            return true;
        }

        public void Dispose()
        {
        }
    }
}
