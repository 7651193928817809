using System;
using System.ComponentModel;
using System.Reflection;

namespace RALSABEX
{
    /// <summary>
    /// Opens the reader, prints its version, finds the tags in the field and reads block 0 of each.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Inventory reply per tag: flags, DSFID, UID (8 bytes, least significant first)
        /// </summary>
        const int InventoryEntry = 10;

        public static int Main()
        {
            // One instance for the whole run: it opens the reader, and its finalizer closes it.
            URWI2 reader = new URWI2();
            Console.WriteLine(reader.ReadVer());

            Byte[] tags;
            int nRet = reader.Inventory(0x00, 0, 0, null, out tags);
            if (nRet != (int)URWI2.URWI2Status.I2_NO_ERR)
            {
                Console.WriteLine("Inventory: " + StatusText(nRet));
                return 1;
            }
            for (int i = 0; i + InventoryEntry <= tags.Length; i += InventoryEntry)
            {
                Byte[] uid = new Byte[8];
                Array.Copy(tags, i + 2, uid, 0, 8);
                Console.WriteLine("UID " + UidText(uid));

                Byte[] block;
                // 0x20: addressed, only the tag with this UID answers.
                nRet = reader.ReadSingleBlock(0x20, uid, 0, out block);
                if (nRet != (int)URWI2.URWI2Status.I2_NO_ERR)
                    Console.WriteLine("  block 0: " + StatusText(nRet));
                else if (block[0] != 0x00)
                    Console.WriteLine("  block 0: error 0x" + block[1].ToString("X2"));
                else
                    Console.WriteLine("  block 0: " + BitConverter.ToString(block, 1));
            }
            GC.KeepAlive(reader);
            return 0;
        }

        /// <summary>
        /// The status as its URWI2Status name with its Description, where it has one
        /// </summary>
        static string StatusText(int nRet)
        {
            URWI2.URWI2Status status = (URWI2.URWI2Status)nRet;
            FieldInfo field = typeof(URWI2.URWI2Status).GetField(status.ToString());
            DescriptionAttribute description = field?.GetCustomAttribute<DescriptionAttribute>();
            return description == null ? status.ToString() : status + " " + description.Description;
        }

        /// <summary>
        /// The UID as printed on a tag: most significant byte first
        /// </summary>
        static string UidText(Byte[] uid)
        {
            Byte[] printed = (Byte[])uid.Clone();
            Array.Reverse(printed);
            return BitConverter.ToString(printed).Replace("-", "");
        }
    }
}
