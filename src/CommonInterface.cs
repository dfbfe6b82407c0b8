/*
 * Declares the native functions the service calls through P/Invoke: the Win32 INI-file read and
 * write calls from kernel32, plus reader, card and fingerprint functions exported by several
 * native DLLs. Each DLL function returns an int status code. Text results come back through
 * caller-allocated StringBuilder buffers, and binary results through byte arrays, some paired with
 * a ref length. Form1 calls OpenDevice first, then SdtSamGetIdStr and SdtReadCard, and calls
 * CloseDevice on exit or before reopening.
 */
namespace DaldeFen
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Only static members, so the class holds no per-instance state; every call goes straight to
    /// the native library named in its attribute.
    /// </summary>
    internal class CommonInterface
    {
        /// <summary>
        /// Standard Win32 INI lookup: copies at most size characters of the value into retVal, or
        /// deVal when the file, section or key is missing. Form1.GetValue passes the buffer's
        /// capacity as size.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string deVal, StringBuilder retVal, int size, string filePath);
        [DllImport("KeyboardHook.dll")]
        public static extern int GetTrackData(StringBuilder Track1, StringBuilder Track2, StringBuilder Track3, int TimeOut);
        [DllImport("CommonInterface.dll")]
        public static extern int HexToAsc(byte[] Hex, int HexLength, StringBuilder Asc);
        [DllImport("CommonInterface.dll")]
        public static extern int IccARPCExeScript(int ICtype, string trData, string ARPC, string trAppData, StringBuilder ScriptResult, StringBuilder TC);
        [DllImport("CommonInterface.dll")]
        public static extern int IccGetARQC(int ICtype, string trData, string AIDList, StringBuilder ARQC, StringBuilder trAppData);
        [DllImport("CommonInterface.dll")]
        public static extern int IccGetCardInfo(int ICtype, string AIDList, string tagList, StringBuilder infoBuf);
        [DllImport("CommonInterface.dll")]
        public static extern int IccGetLoadDetail(int ICtype, string AIDList, StringBuilder TxDetail);
        [DllImport("CommonInterface.dll")]
        public static extern int IccGetTrDetail(int ICtype, string AIDList, StringBuilder TxDetail);
        public static string PortPara = "261A000C";
        public static string PortType = "USB";
        public static string ExtendPara = "MC";
        /// <summary>
        /// Form1 passes card type 16, encoding 1, timeout 0 and a 409600-character buffer; a return
        /// of 0 is treated as success, and IdCardInfo then holds colon-separated fields.
        /// </summary>
        [DllImport("CommonInterface.dll")]
        public static extern int SdtReadCard(byte CardType, byte InfoEncoding, StringBuilder IdCardInfo, int TimeOutMs);
        /// <summary>
        /// Fills SamIdStr; Form1 treats a nonzero return after a failed card read as a sign that
        /// the reader is gone.
        /// </summary>
        [DllImport("CommonInterface.dll")]
        public static extern int SdtSamGetIdStr(StringBuilder SamIdStr);
        /// <summary>
        /// Standard Win32 INI write of one key under a section of the given file; Form1.SetValue
        /// uses it with the same file that GetValue reads.
        /// </summary>
        [DllImport("kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("CommonInterface.dll")]
        public static extern int AscToHex(string Asc, int HexLength, byte[] Hex);
        [DllImport("CommonInterface.dll")]
        public static extern int CloseDevice();
        /// <summary>
        /// The byte arrays must be allocated by the caller; RecvApduLen is passed by reference so
        /// the native side can report a length back.
        /// </summary>
        [DllImport("CommonInterface.dll")]
        public static extern int CpuApdu(byte Slot, int SendApduLen, byte[] SendApdu, byte[] RecvApdu, ref int RecvApduLen);
        [DllImport("CommonInterface.dll")]
        public static extern int CpuPowerOff(byte Slot);
        /// <summary>
        /// ATRSLen is passed by reference alongside a caller-supplied buffer, as in CpuApdu.
        /// </summary>
        [DllImport("CommonInterface.dll")]
        public static extern int CpuPowerOn(byte Slot, byte[] ATRS, ref int ATRSLen);
        [DllImport("ID_Fpr.dll")]
        public static extern int FP_Begin();
        [DllImport("ID_Fpr.dll")]
        public static extern int FP_End();
        [DllImport("ID_Fpr.dll")]
        public static extern int FP_FeatureExtract(byte cScannerType, byte cFingerCode, byte[] pFingerImgBuf, byte[] pFeatureData);
        /// <summary>
        /// The similarity score comes back through the ref float rather than the return value.
        /// </summary>
        [DllImport("ID_Fpr.dll")]
        public static extern int FP_FeatureMatch(byte[] pFeatureData1, byte[] pFeatureData2, ref float pfSimilarity);
        [DllImport("CommonInterface.dll")]
        public static extern int IdReadCard(byte Type, byte InfoEncoding, StringBuilder IdCardInfo, int TimeOutMs);
        [DllImport("CommonInterface.dll")]
        public static extern int IdReadNewAddress(StringBuilder NewAddress);
        [DllImport("ID_FprCap.dll")]
        public static extern int LIVESCAN_BeginCapture(int nChannel);
        [DllImport("ID_FprCap.dll")]
        public static extern int LIVESCAN_Close();
        [DllImport("ID_FprCap.dll")]
        public static extern int LIVESCAN_EndCapture(int nChannel);
        [DllImport("ID_FprCap.dll")]
        public static extern int LIVESCAN_GetFPBmpData(int nChannel, byte[] pBmpData);
        [DllImport("ID_FprCap.dll")]
        public static extern int LIVESCAN_GetFPRawData(int nChannel, byte[] pRawData);
        [DllImport("ID_FprCap.dll")]
        public static extern int LIVESCAN_Init();
        [DllImport("CommonInterface.dll")]
        public static extern int M1Authentication(byte KeyType, byte SecAddr, byte[] Key, byte[] UID);
        [DllImport("CommonInterface.dll")]
        public static extern int M1FindCard(byte[] UID, ref int UIDLen);
        [DllImport("CommonInterface.dll")]
        public static extern int M1Halt();
        [DllImport("CommonInterface.dll")]
        public static extern int M1ReadBlock(byte BlockAddr, byte[] BlockData, ref int BlockDataLen);
        [DllImport("CommonInterface.dll")]
        public static extern int M1WriteBlock(byte BlockAddr, int BlockDataLen, byte[] BlockData);
        [DllImport("CommonInterface.dll")]
        public static extern int MagRead(byte Tracks, StringBuilder TrackData1, StringBuilder TrackData2, StringBuilder TrackData3, byte TimeOutSec);
        [DllImport("CommonInterface.dll")]
        public static extern int MagWrite(byte Tracks, string TrackData1, string TrackData2, string TrackData3, byte TimeOutSec);
        /// <summary>
        /// Must succeed before the other reader calls; Form1 treats a positive return as opened and
        /// zero or negative as failure, and pairs it with CloseDevice.
        /// </summary>
        [DllImport("CommonInterface.dll")]
        public static extern int OpenDevice(string PortType, string PortPara, string ExtendPara);
        [DllImport("CommonInterface.dll")]
        public static extern int SamGetIdStr(StringBuilder SamIdStr);
        [DllImport("CommonInterface.dll")]
        public static extern int SsseReadCard(int iType, StringBuilder SSCardInfo, StringBuilder ErrorInfo);
    }
}
