using System;
using System.Security.Cryptography;
using brabetra.Data;
using System.Buffers;
using System.Text.Json;

using System.IO.Compression;

namespace brabetra
{
    public class LType
    {
        public byte V { get; set; }
        public UInt16 M { get; set; }
        public UInt32 S { get; set; }
        public byte E { get; set; }
    }

}
