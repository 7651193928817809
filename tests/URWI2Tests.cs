/*
 * Tests each URWI2 call against the urwi2usb library over a field of three tags, which the
 * constructor writes to field.txt and names in URWI2USB_FIELD before it opens the reader. Each
 * test checks two results of a call: the int status it returns, and the reply bytes it writes to
 * resp. A failure at the tag shows as status 0 with a reply of 1 followed by an error byte. UIDs
 * A, B and C are held least significant byte first, as the calls take them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

// The stand-in's reader is one per process: tests must not share it at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALSABEX
{
    /// <summary>
    /// Each job of URWI2 over the stand-in of stubs/urwi2usb, on a field of three tags.
    /// </summary>
    public class URWI2Tests
    {
        #region Field
        /// <summary>
        /// Sets the variable in the native process environment through libc, where the library
        /// reads it when a URWI2 is constructed.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "setenv")]
        private static extern int setenv(string name, string value, int overwrite);
        /// <summary>
        /// Gives the lamp state the library holds as a bit value, so the Led tests can check what
        /// each call changed.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2STUB_Lamps")]
        private static extern int UI2STUB_Lamps();

        /// <summary>
        /// Flag bytes for the first argument of the calls, combined with | where needed, as in
        /// Address | Option; Maker is matched by InventoryRead and the EAS calls against UID byte
        /// 6, which is 0x04 for A and B.
        /// </summary>
        const Byte Address = 0x20, Select = 0x10, Option = 0x40, Maker = 0x04;
        // UIDs least significant byte first: E004010000000001, E004010000000002, E007000000000003
        static readonly Byte[] A = { 0x01, 0, 0, 0, 0, 0x01, 0x04, 0xE0 };
        static readonly Byte[] B = { 0x02, 0, 0, 0, 0, 0x01, 0x04, 0xE0 };
        /// <summary>
        /// C differs from A and B in byte 6, 0x07 rather than 0x04, so the maker filters tell it
        /// apart.
        /// </summary>
        static readonly Byte[] C = { 0x03, 0, 0, 0, 0, 0x00, 0x07, 0xE0 };
        static readonly string FieldFile = Path.Combine(AppContext.BaseDirectory, "field.txt");

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own reader, opened by
        /// the constructor.
        /// </summary>
        readonly URWI2 reader;
        /// <summary>
        /// Shared target for every out reply of a test and overwritten by each call; the Inventory
        /// calls that fail leave it null.
        /// </summary>
        Byte[] resp;

        /// <summary>
        /// Opens the reader afresh on the field file.
        /// </summary>
        public URWI2Tests()
        {
            // Each line is a UID, a block count and a block size: A and B get 8 blocks of 4 bytes
            // and C gets 4 blocks of 8, so A's block 8 and C's block 4 are out of range.
            File.WriteAllText(FieldFile, "E004010000000001 8 4\nE004010000000002 8 4\nE007000000000003 4 8\n");
            setenv("URWI2USB_FIELD", FieldFile, 1);
            // The asserts assume each test starts from this file's field, with blocks zeroed and
            // nothing written or locked.
            reader = new URWI2();
        }

        /// <summary>
        /// A second instance, left for the garbage collector
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void OpenAndDrop()
        {
            // NoInlining keeps this object out of the caller's frame, so nothing references it
            // once the method returns and GC.Collect can finalize it.
            new URWI2();
        }

        static Byte[] Bytes(params Byte[][] parts)
        {
            // Joins the parts in order to build expected replies from status bytes and UIDs.
            return parts.SelectMany(part => part).ToArray();
        }
        #endregion

        [Fact]
        public void ReadVer_GivesVersionText_OrErrorCodeWithoutReader()
        {
            Assert.Equal("urwi2usb stand-in 1.00", reader.ReadVer());
            // Another instance that is finalized leaves the reader open for this one.
            OpenAndDrop();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal("urwi2usb stand-in 1.00", reader.ReadVer());

            // With the variable naming a missing file, a newly opened reader fails, and ReadVer
            // gives the code as text instead of the version.
            setenv("URWI2USB_FIELD", Path.Combine(AppContext.BaseDirectory, "no-such-field.txt"), 1);
            Assert.Equal("ERROR_CODE=-111", new URWI2().ReadVer());
        }

        [Fact]
        public void Inventory_GivesEachTagsDsfidAndUid()
        {
            Assert.Equal(0, reader.WriteDSFID(Address, B, 0x33, out resp));

            // Entries come in field order, each a flags byte, the DSFID and the UID: B carries the
            // 0x33 just written, A and C keep 0.
            Assert.Equal(0, reader.Inventory(0x00, 0, 0, null, out resp));
            Assert.Equal(Bytes(new Byte[] { 0, 0 }, A, new Byte[] { 0, 0x33 }, B, new Byte[] { 0, 0 }, C), resp);
        }

        [Fact]
        public void Inventory_FiltersByAfiAndMask()
        {
            Assert.Equal(0, reader.WriteAFI(Address, C, 0x07, out resp));

            // With Select the AFI argument must match: only C was given 0x07, and 0x00 returns all
            // three 10-byte entries, 30 bytes.
            Assert.Equal(0, reader.Inventory(Select, 0x07, 0, null, out resp));
            Assert.Equal(Bytes(new Byte[] { 0, 0 }, C), resp);
            Assert.Equal(0, reader.Inventory(Select, 0x00, 0, null, out resp));
            Assert.Equal(30, resp.Length);
            // Mask bits are taken from bit 0 of mask[0] on: 0b10 is B alone.
            Assert.Equal(0, reader.Inventory(0x00, 0, 2, new Byte[] { 0x02 }, out resp));
            Assert.Equal(Bytes(new Byte[] { 0, 0 }, B), resp);
        }

        [Fact]
        public void Inventory_NoTagOrCollision()
        {
            // No tag has AFI 0x09.
            Assert.Equal((int)URWI2.URWI2Status.I2_NO_TAG, reader.Inventory(Select, 0x09, 0, null, out resp));
            Assert.Null(resp);
            Assert.Equal((int)URWI2.URWI2Status.I2_COLLERR, reader.Inventory(Address, 0, 0, null, out resp));
            Assert.Null(resp);
            // An 8-bit mask of 0x03 matches UID byte 0 of C only, so the Address inventory that
            // collided without a mask now gives one entry.
            Assert.Equal(0, reader.Inventory(Address, 0, 8, new Byte[] { 0x03 }, out resp));
            Assert.Equal(Bytes(new Byte[] { 0, 0 }, C), resp);
        }

        [Fact]
        public void TagStates_StayQuietSelectResetToReady()
        {
            // A quiet tag drops out of the unaddressed Inventory, leaving the 20 bytes of B and C.
            Assert.Equal(0, reader.StayQuiet(Address, A));
            Assert.Equal(0, reader.Inventory(0x00, 0, 0, null, out resp));
            Assert.Equal(Bytes(new Byte[] { 0, 0 }, B, new Byte[] { 0, 0 }, C), resp);
            // A quiet tag still answers when addressed.
            Assert.Equal(0, reader.WriteSingleBlock(Address, A, 0, new Byte[] { 1, 2, 3, 4 }, out resp));
            // Back in Ready, A answers Inventory again, and the reply is the full 30 bytes.
            Assert.Equal(0, reader.ResetToReady(Address, A, out resp));
            Assert.Equal(new Byte[] { 0 }, resp);
            Assert.Equal(0, reader.Inventory(0x00, 0, 0, null, out resp));
            Assert.Equal(30, resp.Length);

            // With Select the read goes to the selected tag; none is selected yet.
            Assert.Equal((int)URWI2.URWI2Status.I2_NO_TAG, reader.ReadSingleBlock(Select, null, 0, out resp));
            Assert.Equal(0, reader.Select(Address, A, out resp));
            Assert.Equal(new Byte[] { 0 }, resp);
            // Block 0 of A holds the 1, 2, 3, 4 written while A was quiet.
            Assert.Equal(0, reader.ReadSingleBlock(Select, null, 0, out resp));
            Assert.Equal(new Byte[] { 0, 1, 2, 3, 4 }, resp);
            // Selecting C puts A back to Ready: C alone answers.
            Assert.Equal(0, reader.Select(Address, C, out resp));
            Assert.Equal(0, reader.ReadSingleBlock(Select, null, 0, out resp));
            // Status byte plus the 8 zero bytes of C's block 0.
            Assert.Equal(new Byte[9], resp);
            Assert.Equal(0, reader.ResetToReady(Address, C, out resp));
            Assert.Equal((int)URWI2.URWI2Status.I2_NO_TAG, reader.ReadSingleBlock(Select, null, 0, out resp));
            // Without a flag every tag that is not quiet answers: three collide.
            Assert.Equal((int)URWI2.URWI2Status.I2_COLLERR, reader.ReadSingleBlock(0x00, null, 0, out resp));
        }

        [Fact]
        public void ReadBlocks_SingleMultipleAndSecurityBytes()
        {
            // Setup only: these replies are not checked.
            reader.WriteSingleBlock(Address, A, 6, new Byte[] { 6, 6, 6, 6 }, out resp);
            reader.WriteSingleBlock(Address, A, 7, new Byte[] { 7, 7, 7, 7 }, out resp);
            reader.LockBlock(Address, A, 7, out resp);

            Assert.Equal(0, reader.ReadSingleBlock(Address, A, 7, out resp));
            Assert.Equal(new Byte[] { 0, 7, 7, 7, 7 }, resp);
            // The count is one less than the number of blocks: start 6, count 1 returns blocks 6
            // and 7.
            Assert.Equal(0, reader.ReadMultipleBlocks(Address, A, 6, 1, out resp));
            Assert.Equal(new Byte[] { 0, 6, 6, 6, 6, 7, 7, 7, 7 }, resp);
            // With Option each block is preceded by its security byte: 0 for block 6 and 1 for the
            // locked block 7.
            Assert.Equal(0, reader.ReadMultipleBlocks(Address | Option, A, 6, 1, out resp));
            Assert.Equal(new Byte[] { 0, 0, 6, 6, 6, 6, 1, 7, 7, 7, 7 }, resp);

            // A has blocks 0 to 7, so block 8, and the range 7 to 8, give the error reply while
            // the call's own status stays 0.
            Assert.Equal(0, reader.ReadSingleBlock(Address, A, 8, out resp));
            Assert.Equal(new Byte[] { 1, 0x10 }, resp);
            Assert.Equal(0, reader.ReadMultipleBlocks(Address, A, 7, 1, out resp));
            Assert.Equal(new Byte[] { 1, 0x10 }, resp);
        }

        [Fact]
        public void WriteAndLockBlocks()
        {
            Assert.Equal(0, reader.WriteSingleBlock(Address, C, 3, new Byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, out resp));
            Assert.Equal(new Byte[] { 0 }, resp);
            Assert.Equal(0, reader.ReadSingleBlock(Address, C, 3, out resp));
            Assert.Equal(new Byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }, resp);

            Assert.Equal(0, reader.LockBlock(Address, C, 3, out resp));
            Assert.Equal(new Byte[] { 0 }, resp);
            // A locked block refuses a write, a second lock is refused with a different error
            // byte, and block 4 lies past C's last block; block 3 keeps its data.
            Assert.Equal(0, reader.WriteSingleBlock(Address, C, 3, new Byte[8], out resp));
            Assert.Equal(new Byte[] { 1, 0x12 }, resp);
            Assert.Equal(0, reader.LockBlock(Address, C, 3, out resp));
            Assert.Equal(new Byte[] { 1, 0x11 }, resp);
            Assert.Equal(0, reader.WriteSingleBlock(Address, C, 4, new Byte[8], out resp));
            Assert.Equal(new Byte[] { 1, 0x10 }, resp);
            Assert.Equal(0, reader.ReadSingleBlock(Address, C, 3, out resp));
            Assert.Equal(new Byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }, resp);
        }

        [Fact]
        public void AfiAndDsfid_WriteAndLock()
        {
            Assert.Equal(0, reader.WriteAFI(Address, B, 0x11, out resp));
            Assert.Equal(0, reader.WriteDSFID(Address, B, 0x22, out resp));
            Assert.Equal(0, reader.LockAFI(Address, B, out resp));
            Assert.Equal(0, reader.LockDSFID(Address, B, out resp));
            Assert.Equal(new Byte[] { 0 }, resp);

            // After both locks, neither value can change, and the system information still shows
            // 0x22 and 0x11.
            Assert.Equal(0, reader.WriteAFI(Address, B, 0x33, out resp));
            Assert.Equal(new Byte[] { 1, 0x12 }, resp);
            Assert.Equal(0, reader.WriteDSFID(Address, B, 0x44, out resp));
            Assert.Equal(new Byte[] { 1, 0x12 }, resp);

            Assert.Equal(0, reader.GetSystemInformation(Address, B, out resp));
            // In the system information reply, byte 10 is the DSFID and byte 11 is the AFI.
            Assert.Equal(0x22, resp[10]);
            Assert.Equal(0x11, resp[11]);
        }

        [Fact]
        public void TagInformation_SystemInformationAndSecurityStatus()
        {
            reader.LockBlock(Address, C, 1, out resp);

            Assert.Equal(0, reader.GetSystemInformation(Address, C, out resp));
            // Status, a 0x07 byte, the UID, DSFID 0, AFI 0, then block count minus one (3) and
            // block size minus one (7).
            Assert.Equal(Bytes(new Byte[] { 0, 0x07 }, C, new Byte[] { 0, 0, 3, 7 }), resp);
            // Start 0, count 2 covers blocks 0 to 2, and only block 1 is locked; start 2, count 2
            // runs to block 4, past C's end.
            Assert.Equal(0, reader.GetMultipleBlockSecurityStatus(Address, C, 0, 2, out resp));
            Assert.Equal(new Byte[] { 0, 0, 1, 0 }, resp);
            Assert.Equal(0, reader.GetMultipleBlockSecurityStatus(Address, C, 2, 2, out resp));
            Assert.Equal(new Byte[] { 1, 0x10 }, resp);
        }

        [Fact]
        public void InventoryRead_GivesUidAndBlocksOfTheMakersTags()
        {
            reader.WriteSingleBlock(Address, B, 2, new Byte[] { 9, 8, 7, 6 }, out resp);

            // Maker 0x04 selects A and B; each entry is a status byte, the UID, then the block
            // data from block 2, where count 0 means one block: A's zeros and B's 9, 8, 7, 6.
            Assert.Equal(0, reader.InventoryRead(0x00, Maker, 0, 0, null, 2, 0, out resp));
            Assert.Equal(Bytes(new Byte[] { 0 }, A, new Byte[] { 0, 0, 0, 0, 0 }, B, new Byte[] { 9, 8, 7, 6 }), resp);
            // With Option, C's entry has its security byte before the 8 data bytes, 9 zero bytes
            // in all.
            Assert.Equal(0, reader.InventoryRead(Option, 0x07, 0, 0, null, 3, 0, out resp));
            Assert.Equal(Bytes(new Byte[] { 0 }, C, new Byte[9]), resp);
            Assert.Equal((int)URWI2.URWI2Status.I2_NO_TAG, reader.InventoryRead(0x00, 0x05, 0, 0, null, 0, 0, out resp));
        }

        [Fact]
        public void Eas_SetResetLockAndAlarm()
        {
            // EAS is not set yet, so A gives no alarm answer.
            Assert.Equal((int)URWI2.URWI2Status.I2_NO_TAG, reader.EASAlarm(Address, Maker, A, out resp));
            Assert.Equal(0, reader.SetEAS(Address, Maker, A, out resp));
            Assert.Equal(new Byte[] { 0 }, resp);
            // Unaddressed, the alarm answers because A now has EAS set; a maker of 0x07 does not
            // match A.
            Assert.Equal(0, reader.EASAlarm(0x00, Maker, null, out resp));
            Assert.Equal(new Byte[] { 0 }, resp);
            Assert.Equal((int)URWI2.URWI2Status.I2_NO_TAG, reader.EASAlarm(Address, 0x07, A, out resp));

            Assert.Equal(0, reader.ResetEAS(Address, Maker, A, out resp));
            Assert.Equal((int)URWI2.URWI2Status.I2_NO_TAG, reader.EASAlarm(Address, Maker, A, out resp));
            // Once locked, EAS can no longer be set, and the tag answers with an error reply.
            Assert.Equal(0, reader.LockEAS(Address, Maker, A, out resp));
            Assert.Equal(0, reader.SetEAS(Address, Maker, A, out resp));
            Assert.Equal(new Byte[] { 1, 0x12 }, resp);
        }

        [Fact]
        public void Control_SetsTheOutputPort()
        {
            // The reply echoes the port value just set.
            Assert.Equal(0, reader.Control(0x05, out resp));
            Assert.Equal(new Byte[] { 0x05 }, resp);
        }

        [Fact]
        public void Lamps_ManualModeOnly()
        {
            // Before LedMode(0), both LedByte and LedMode(2) are refused.
            Assert.Equal((int)URWI2.URWI2Status.ERR_COMM_NACK, reader.LedByte(true, false, true));
            Assert.Equal((int)URWI2.URWI2Status.ERR_COMM_NACK, reader.LedMode(2));

            Assert.Equal(0, reader.LedMode(0));
            Assert.Equal(0, reader.LedBitOut(0, 1));
            // In mode 0 lamp 0 weighs 4 and lamp 1 weighs 2, and LedByte's flags weigh 4, 2, 1:
            // true, false, true gives 5; clearing lamp 0 and setting lamp 1 then leaves 3, and
            // lamp 3 is refused.
            Assert.Equal(4, UI2STUB_Lamps());
            Assert.Equal(0, reader.LedByte(true, false, true));
            Assert.Equal(5, UI2STUB_Lamps());
            Assert.Equal(0, reader.LedBitOut(0, 0));
            Assert.Equal(0, reader.LedBitOut(1, 1));
            Assert.Equal(3, UI2STUB_Lamps());
            Assert.Equal((int)URWI2.URWI2Status.ERR_COMM_NACK, reader.LedBitOut(3, 1));

            // Mode 1 refuses LedBitOut and leaves the lamps at 3.
            Assert.Equal(0, reader.LedMode(1));
            Assert.Equal((int)URWI2.URWI2Status.ERR_COMM_NACK, reader.LedBitOut(0, 1));
            Assert.Equal(3, UI2STUB_Lamps());
        }

        [Fact]
        public void StatusCodes_HaveDescriptionsButCommunicationErrors()
        {
            int nRet = reader.ReadSingleBlock(Select, null, 0, out resp);
            URWI2.URWI2Status status = (URWI2.URWI2Status)nRet;
            Assert.Equal(URWI2.URWI2Status.I2_NO_TAG, status);
            Assert.Equal("ICカード・タグ応答無し", Description(status));

            // A reader opened without a field returns ERR_COMM_PIPE and leaves resp null, and
            // codes -113 to -110 carry no description.
            setenv("URWI2USB_FIELD", Path.Combine(AppContext.BaseDirectory, "no-such-field.txt"), 1);
            URWI2 closed = new URWI2();
            Assert.Equal((int)URWI2.URWI2Status.ERR_COMM_PIPE, closed.Inventory(0x00, 0, 0, null, out resp));
            Assert.Null(resp);
            for (int code = -113; code <= -110; code++)
                Assert.Null(Description((URWI2.URWI2Status)code));
        }

        static string Description(URWI2.URWI2Status status)
        {
            // Finds the enum member of the same name and gives null when it has no
            // DescriptionAttribute.
            return typeof(URWI2.URWI2Status).GetField(status.ToString())
                .GetCustomAttribute<DescriptionAttribute>()?.Description;
        }
    }
}
