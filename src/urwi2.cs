/*
 * Exposes a native reader library's tag commands as instance methods that return the library's
 * integer status and, for most commands, a response byte array. The wrappers with an out response
 * all work the same way. Each calls the native entry point with a null response pointer. Only when
 * the status equals I2_NO_ERR does it ask the library for the received length, allocate an array
 * of that size and have the library copy the received bytes into it. A static count shared by
 * every instance and guarded by one lock opens the reader in each constructor and closes it in the
 * finalizer once the count drops back to zero.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace RALSABEX
{
    /// <summary>
    /// Thin wrapper over the native reader library; each instance opens the reader on construction,
    /// and the last instance to be finalized closes it, so keep one instance alive for as long as
    /// the reader is in use.
    /// </summary>
    public class URWI2
    {
        #region URWI2 API
        /// <summary>
        /// Each entry point binds by its exported name in urwi2usb.dll, which is loaded on first
        /// use, so a missing library surfaces as an exception from the first member that calls in,
        /// which is the constructor through Initialize.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_Initialize")]
        private static extern int UI2_Initialize();
        /// <summary>
        /// Called only through Terminate, which the finalizer reaches when the instance count drops
        /// to zero.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_Terminate")]
        private static extern int UI2_Terminate();
        /// <summary>
        /// The wrappers call this right after a command that returned I2_NO_ERR and use its value
        /// as the size of the array handed to UI2_GetRcvbuff2.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_GetRcvLength")]
        private static extern int UI2_GetRcvLength();
        /// <summary>
        /// The managed array is marshaled as a bare pointer with no length, so its size must
        /// already match what UI2_GetRcvLength reported, as each wrapper arranges.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_GetRcvbuff2")]
        private static extern void UI2_GetRcvbuff2(byte[] buff);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_GetUSBStatus")]
        private static extern int UI2_GetUSBStatus();
        /// <summary>
        /// The version text comes back through a StringBuilder, which the interop layer marshals as
        /// a writable character buffer sized by the builder's capacity.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_ReadVer")]
        private static extern int UI2_ReadVer(StringBuilder lpVer);
        /// <summary>
        /// Every command entry point below ends in a response pointer; the wrappers in this class
        /// pass null there and read the reply through the receive-length and receive-buffer calls
        /// instead.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_Inventory")]
        private static extern int UI2_Inventory(Byte flag, Byte AFI, Byte masklen, Byte[] mask, Byte[] lpResp);
        /// <summary>
        /// StayQuiet has no response parameter, so its wrapper reads no receive buffer.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_StayQuiet")]
        private static extern int UI2_StayQuiet(Byte flag, Byte[] UID);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_ReadSingleBlock")]
        private static extern int UI2_ReadSingleBlock(Byte flag, Byte[] UID, Byte block, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_WriteSingleBlock")]
        private static extern int UI2_WriteSingleBlock(Byte flag, Byte[] UID, Byte block, Byte[] data, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_LockBlock")]
        private static extern int UI2_LockBlock(Byte flag, Byte[] UID, Byte block, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_ReadMultipleBlocks")]
        private static extern int UI2_ReadMultipleBlocks(Byte flag, Byte[] UID, Byte block, Byte num, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_Select")]
        private static extern int UI2_Select(Byte flag, Byte[] UID, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_ResetToReady")]
        private static extern int UI2_ResetToReady(Byte flag, Byte[] UID, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_WriteAFI")]
        private static extern int UI2_WriteAFI(Byte flag, Byte[] UID, Byte AFI, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_LockAFI")]
        private static extern int UI2_LockAFI(Byte flag, Byte[] UID, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_WriteDSFID")]
        private static extern int UI2_WriteDSFID(Byte flag, Byte[] UID, Byte DSFID, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_LockDSFID")]
        private static extern int UI2_LockDSFID(Byte flag, Byte[] UID, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_GetSystemInformation")]
        private static extern int UI2_GetSystemInformation(Byte flag, Byte[] UID, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_GetMultipleBlockSecurityStatus")]
        private static extern int UI2_GetMultipleBlockSecurityStatus(Byte flag, Byte[] UID, Byte block, Byte num, Byte[] lpResp);
        /// <summary>
        /// Unlike the tag commands, this takes a single status byte with no flag or UID.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_Control")]
        private static extern int UI2_Control(Byte status, Byte[] lpResp);
        /// <summary>
        /// Takes the inventory mask parameters together with a block and a count in one call.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_InventoryRead")]
        private static extern int UI2_InventoryRead(Byte flag, Byte mfgcode, Byte AFI, Byte masklen, Byte[] mask, Byte block, Byte num, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_SetEAS")]
        private static extern int UI2_SetEAS(Byte flag, Byte mfgcode, Byte[] uid, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_ResetEAS")]
        private static extern int UI2_ResetEAS(Byte flag, Byte mfgcode, Byte[] uid, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_LockEAS")]
        private static extern int UI2_LockEAS(Byte flag, Byte mfgcode, Byte[] uid, Byte[] lpResp);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_EASAlarm")]
        private static extern int UI2_EASAlarm(Byte flag, Byte mfgcode, Byte[] uid, Byte[] lpResp);
        /// <summary>
        /// The three LED entry points take plain bytes and return a status, with no receive buffer
        /// involved.
        /// </summary>
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_LedMode")]
        private static extern int UI2_LedMode(Byte control);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_LedByteOut")]
        private static extern int UI2_LedByteOut(Byte Led);
        [DllImport("urwi2usb.dll", EntryPoint = "UI2_LedBitOut")]
        private static extern int UI2_LedBitOut(Byte Led, Byte control);
        #endregion


        #region Status Codes
        /// <summary>
        /// ステータスコード
        /// </summary>
        public enum URWI2Status
        {
            /// <summary>
            /// エラーなし
            /// </summary>
            [Description("エラーなし")] I2_NO_ERR = 0x00,
            /// <summary>
            /// ICカード・タグ応答無し
            /// </summary>
            [Description("ICカード・タグ応答無し")] I2_NO_TAG = 0x01,
            /// <summary>
            /// ICカード・タグ通信CRCエラー 
            /// </summary>
            [Description("ICカード・タグ通信CRCエラー ")] I2_CRCERR = 0x02,
            /// <summary>
            /// ICカード・タグ衝突発生
            /// </summary>
            [Description("ICカード・タグ衝突発生")] I2_COLLERR = 0x03,
            /// <summary>
            /// ICカード・タグ通信フォーマットエラー
            /// </summary>
            [Description("ICカード・タグ通信フォーマットエラー")] I2_FRAMINGERR = 0x07,
            /// <summary>
            /// ASICタイムアウト
            /// </summary>
            [Description("ASICタイムアウト")] I1_TIMEOUT = -70,
            /// <summary>
            /// Unlike the values above, these four communication codes carry no Description
            /// attribute, so a lookup of that attribute finds nothing for them. A status the
            /// library returns that is not listed here still casts to this enum, as an unnamed
            /// value.
            /// </summary>
            ERR_COMM_RCVDATA = -110,
            ERR_COMM_PIPE = -111,
            ERR_COMM_TIMEOUT = -112,
            ERR_COMM_NACK = -113
        }
        #endregion

        #region コンストラクタ

        /// <summary>
        /// The reader is one per process: instances not yet finalized, counted under InstancesLock
        /// </summary>
        static int Instances;
        /// <summary>
        /// The one lock object shared by every instance, so the constructor's increment and the
        /// finalizer's decrement never interleave on the count.
        /// </summary>
        static readonly object InstancesLock = new object();

        /// <summary>
        /// Counts the new instance and calls Initialize inside the lock, so a finalizer on another
        /// thread cannot run Terminate between the count rising and the reader opening. Initialize
        /// runs for every instance, not only the first, and its return value is not kept, so the
        /// constructor reports no open failure.
        /// </summary>
        public URWI2()
        {
            lock (InstancesLock)
            {
                Instances++;
                Initialize();
            }
        }

        /// <summary>
        /// Runs on the finalizer thread at an unpredictable time; closes the reader only when no
        /// other instance is left to use it.
        /// </summary>
        ~URWI2()
        {
            // Takes the same lock as the constructor, so a new instance that is still being built
            // cannot have the reader closed under it.
            lock (InstancesLock)
            {
                // Example: building two instances raises the count to 2. Finalizing the first
                // leaves 1 and the reader open; finalizing the second reaches 0 and calls
                // Terminate. An instance created after that opens the reader again through its
                // constructor.
                if (--Instances == 0) Terminate();
            }
        }

        #endregion

        #region オペレーション

        /// <summary>
        /// リーダー初期化
        /// </summary>
        /// <returns></returns>
        int Initialize()
        {
            // Returns the library's status, but the only caller, the constructor, does not use it.
            return UI2_Initialize();
        }

        /// <summary>
        /// リーダー終了
        /// </summary>
        void Terminate()
        {
            // The status from closing is dropped; this runs only from the finalizer when the last
            // counted instance goes away.
            UI2_Terminate();
        }
        #endregion

        #region URWI2 操作
        /// <summary>
        /// バージョンを読む
        /// </summary>
        /// <returns></returns>
        public string ReadVer()
        {
            int nRet = 0;
            // A capacity of 256 sets the size of the character buffer the library may write the
            // version into.
            StringBuilder sBuilder = new StringBuilder(256);
            sBuilder.Insert(0, 0); /*ｒｅｃｖ変数確保*/
            nRet = UI2_ReadVer(sBuilder);
            // Only I2_NO_ERR yields the version text; any other status is turned into a string
            // rather than an exception.
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                return sBuilder.ToString();
            }
            else
            {
                // Example: a status of -112 (ERR_COMM_TIMEOUT) returns "ERROR_CODE=-112", so
                // callers can tell a failure from a version only by this prefix.
                return "ERROR_CODE=" + nRet.ToString();
            }
        }

        /// <summary>
        /// インベントリーコマンド
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="AFI"></param>
        /// <param name="masklen"></param>
        /// <param name="mask"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int Inventory(Byte flag, Byte AFI, Byte masklen, Byte[] mask, out Byte[] Resp)
        {
            int nRet = 0;
            // Resp starts as null so that any non-zero status leaves the caller with null rather
            // than an array.
            Resp = null;
            // mask goes to the library as a bare pointer with its length unsent, so the array must
            // already hold enough bytes for the mask that masklen describes; nothing here checks
            // that.
            nRet = UI2_Inventory(flag, AFI, masklen, mask, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                // The length is read only after a successful command. A reported length of 0
                // yields an empty array, while a negative value would make the allocation throw
                // OverflowException.
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                // The array is sized from the length just read, so the library writes exactly that
                // many bytes into it.
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// Returns the status only; unlike the other tag commands, no reply is fetched from the
        /// receive buffer, so nothing is allocated here.
        /// </summary>
        public int StayQuiet(Byte flag, Byte[] uid)
        {
            return UI2_StayQuiet(flag, uid);
        }

        /// <summary>
        /// SingleBlockリード
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="block"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int ReadSingleBlock(Byte flag, Byte[] uid, Byte block, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // The block number passes through unchanged. Any reply bytes arrive through the
            // receive buffer, as in Inventory, and only on I2_NO_ERR.
            nRet = UI2_ReadSingleBlock(flag, uid, block, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// SingleBlockライト
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="block"></param>
        /// <param name="data"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int WriteSingleBlock(Byte flag, Byte[] uid, Byte block, Byte[] data, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // data's length is not passed to the library, so the array must already hold as many
            // bytes as the library reads for one block.
            nRet = UI2_WriteSingleBlock(flag, uid, block, data, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// SingleBlock Lock
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="block"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int LockBlock(Byte flag, Byte[] uid, Byte block, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // Follows the same pattern as ReadSingleBlock for one block number; Resp stays null
            // unless the status is I2_NO_ERR.
            nRet = UI2_LockBlock(flag, uid, block, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }


        /// <summary>
        /// MultipleBlocks Read
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="block"></param>
        /// <param name="num"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int ReadMultipleBlocks(Byte flag, Byte[] uid, Byte block, Byte num, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // block and num pass through unchanged. Resp's size comes from the library's reported
            // length, not from anything computed from num here.
            nRet = UI2_ReadMultipleBlocks(flag, uid, block, num, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// Selectコマンド
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int Select(Byte flag, Byte[] uid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // uid goes to the library as a bare pointer, so it must already hold the full UID the
            // library reads.
            nRet = UI2_Select(flag, uid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// ResetToReadyコマンド
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int ResetToReady(Byte flag, Byte[] uid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // Same flag and UID inputs as Select, with the reply fetched the same way on success.
            nRet = UI2_ResetToReady(flag, uid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }


        /// <summary>
        /// WriteAFIコマンド
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="afi"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int WriteAFI(Byte flag, Byte[] uid, Byte afi, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // afi is sent as given; nothing here restricts it beyond the byte range 0 to 255.
            nRet = UI2_WriteAFI(flag, uid, afi, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// LockAFIコマンド
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int LockAFI(Byte flag, Byte[] uid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // No value beyond flag and UID is sent; Resp is filled only when the status is
            // I2_NO_ERR.
            nRet = UI2_LockAFI(flag, uid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// Write DSFIDコマンド
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="dsfid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int WriteDSFID(Byte flag, Byte[] uid, Byte dsfid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // dsfid is sent as given, in the same way WriteAFI sends its value.
            nRet = UI2_WriteDSFID(flag, uid, dsfid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// Lock DSFID
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int LockDSFID(Byte flag, Byte[] uid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // Mirrors LockAFI: only flag and UID are sent, and the reply is fetched on success.
            nRet = UI2_LockDSFID(flag, uid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }


        /// <summary>
        /// Multiple Block Security Status
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="block"></param>
        /// <param name="num"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int GetMultipleBlockSecurityStatus(Byte flag, Byte[] uid, Byte block, Byte num, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // block and num pass through unchanged, as in ReadMultipleBlocks, and the reply size
            // again comes from the library.
            nRet = UI2_GetMultipleBlockSecurityStatus(flag, uid, block, num, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// Control
        /// </summary>
        /// <param name="io"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int Control(Byte io, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // The single io byte is the only input. When the status is I2_NO_ERR the reply is read
            // exactly like the tag commands' replies.
            nRet = UI2_Control(io, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// インベントリーリード
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="mfgcode"></param>
        /// <param name="afi"></param>
        /// <param name="masklen"></param>
        /// <param name="mask"></param>
        /// <param name="block"></param>
        /// <param name="num"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int InventoryRead(Byte flag, Byte mfgcode, Byte afi, Byte masklen, Byte[] mask, Byte block, Byte num, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // Both the mask and the block range go to the library in one call. The mask is a bare
            // pointer, so it must hold enough bytes for masklen.
            nRet = UI2_InventoryRead(flag, mfgcode, afi, masklen, mask, block, num, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }


        /// <summary>
        /// SetEAS
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="mfgcode"></param>
        /// <param name="uid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int SetEAS(Byte flag, Byte mfgcode, Byte[] uid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // mfgcode is passed ahead of the UID. This and the three EAS wrappers after it share
            // the same parameter order and the same reply handling.
            nRet = UI2_SetEAS(flag, mfgcode, uid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// resetEAS
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="mfgcode"></param>
        /// <param name="uid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int ResetEAS(Byte flag, Byte mfgcode, Byte[] uid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // Same inputs as SetEAS; a non-zero status leaves Resp null.
            nRet = UI2_ResetEAS(flag, mfgcode, uid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// lockEAS
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="mfgcode"></param>
        /// <param name="uid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int LockEAS(Byte flag, Byte mfgcode, Byte[] uid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // Same inputs as SetEAS; the reply is copied only on I2_NO_ERR.
            nRet = UI2_LockEAS(flag, mfgcode, uid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// EASalarm
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="mfgcode"></param>
        /// <param name="uid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int EASAlarm(Byte flag, Byte mfgcode, Byte[] uid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // Same inputs as SetEAS; the reply length is whatever the library reports after the
            // call.
            nRet = UI2_EASAlarm(flag, mfgcode, uid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }

        /// <summary>
        /// Get System Information
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="uid"></param>
        /// <param name="Resp"></param>
        /// <returns></returns>
        public int GetSystemInformation(Byte flag, Byte[] uid, out Byte[] Resp)
        {
            int nRet = 0;
            Resp = null;
            // Only flag and UID are sent; the reply bytes come back through the receive buffer on
            // success.
            nRet = UI2_GetSystemInformation(flag, uid, null);
            if (nRet == (int)URWI2Status.I2_NO_ERR)
            {
                int Len;
                Len = UI2_GetRcvLength();
                Resp = new byte[Len];
                UI2_GetRcvbuff2(Resp);
            }
            return nRet;
        }


        /// <summary>
        /// LED全体の動作の設定
        /// </summary>
        /// <param name="control">0:手動制御/1:通信時点灯</param>
        /// <returns></returns>
        public int LedMode(Byte control)
        {
            // The control byte passes through unchanged, and the library's status is returned with
            // no reply read.
            return UI2_LedMode(control);
        }

        /// <summary>
        /// LEDを個別に点灯（3ビットのフラグをまとめて）
        /// ready good error
        /// 0     0      0
        ///      ビットON = 点灯
        /// </summary>
        /// <param name="ready"></param>
        /// <param name="good"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public int LedByte(bool ready, bool good, bool error)
        {
            // Each lamp maps to one bit: ready 4, good 2, error 1. For example, ready and error
            // true with good false gives 4 | 1 = 5, and all false gives 0.
            byte control = 0;
            if (ready) control |= 4;
            if (good) control |= 2;
            if (error) control |= 1;

            // The whole byte is sent at once, so every lamp whose flag is false gets its bit
            // cleared in the same call.
            return UI2_LedByteOut(control);
        }


        /// <summary>
        /// LED個別のビット出力
        /// </summary>
        /// <param name="Led">0:Readyランプ/1:Goodランプ/2Errランプ</param>
        /// <param name="control">0:消灯/1:点灯</param>
        /// <returns></returns>
        public int LedBitOut(byte Led, byte control)
        {
            // Both bytes pass through unchanged; nothing here checks that Led is one of the three
            // lamp indexes.
            return UI2_LedBitOut(Led, control);
        }

        #endregion
    }
}
