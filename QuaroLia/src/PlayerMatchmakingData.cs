/*
 * Holds one player's matchmaking record and converts it to and from bytes in the order social ID,
 * UTF-8 name, 16-bit flag count, loadout. ToBytes writes a one-byte name length, and Deserialize
 * reads that length back from a ByteArrayReader. Serialize writes the same fields through a
 * ByteWriter. The name is cut to 64 characters on construction and again in ToBytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zalnovia.Core.UDP;

namespace QuaroLia
{
    public struct PlayerMatchmakingData
    {
        public string Name;
        public long SocialID;
        public int FlagCount;
        public TeamLoadoutData Loadout;

        public PlayerMatchmakingData(string name, long socialID, int flagCount, TeamLoadoutData loadout)
        {
            Name = truncateName(name);
            SocialID = socialID;
            FlagCount = flagCount;
            Loadout = loadout;
        }

        public IEnumerable<byte> ToBytes()
        {
            List<byte> bytes = new List<byte>();
            // BitConverter uses the machine's byte order, and Deserialize also reads the ID with
            // BitConverter.
            bytes.AddRange(BitConverter.GetBytes(SocialID));

            // Name
            string truncated = truncateName(Name);
            byte[] encodedName = Encoding.UTF8.GetBytes(truncated);
            bytes.Add((byte)encodedName.Length);
            bytes.AddRange(encodedName);

            // Negative counts become zero before the ushort cast, so -3 is written as 0; this also
            // changes FlagCount on this instance.
            if (FlagCount < 0)
            {
                FlagCount = 0;
            }
            bytes.AddRange(BitConverter.GetBytes((ushort)FlagCount));

            bytes.AddRange(Loadout.ToByteArray());

            return bytes.ToArray();
        }

        public void Serialize(ByteWriter writer)
        {
            writer.Write(SocialID);
            writer.Write(Name, Encoding.UTF8);
            if (FlagCount < 0)
            {
                FlagCount = 0;
            }
            writer.Write((ushort)FlagCount);
            Loadout.Serialize(writer);
        }

        /// <summary>
        /// Limits the name by UTF-16 characters, not by encoded bytes; null and empty both give an
        /// empty string.
        /// </summary>
        private static string truncateName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;
            if (name.Length > 64) name = name.Substring(0, 64);
            return name;
        }

        public static PlayerMatchmakingData Deserialize(ByteArrayReader reader)
        {
            var retVal = new PlayerMatchmakingData();
            retVal.SocialID = BitConverter.ToInt64(reader.ReadBytes(sizeof(long)), 0);
            var nameLength = reader.ReadByte();
            retVal.Name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
            retVal.FlagCount = reader.ReadUInt16();
            retVal.Loadout = TeamLoadoutData.Deserialize(reader);

            return retVal;
        }

        public int GetMessageSizeBytes() // Length of the name :/
        {
            // Counts encoded bytes, not characters, so a 3-character name with one two-byte
            // character adds 4, giving 8 + 1 + 2 + loadout + 4.
            var nameLength = Encoding.UTF8.GetBytes(Name).Length;
            return sizeof(long) + sizeof(byte) + sizeof(ushort) + TeamLoadoutData.GetMessageSizeBytes() + nameLength;
        }
    }
}
