/*
 * Polls a PC/SC smart-card reader on a background thread and turns what it finds into connect,
 * disconnect and find-tag events. Start creates the liveCheck thread once. On each pass liveCheck
 * either searches the system's reader list for a name the subclass's CheckReaderName accepts, or,
 * once it holds one, checks for a card, reads an ID from it and reports that ID as a hex string.
 * _readerName serves both as the connected flag and as the sign that hContext is held, and previdm
 * suppresses repeats of the same ID. Stop ends the thread before it releases the context.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Security.Cryptography;

namespace ReaderLibrary
{
    public abstract class PCSC : ReaderBase
    {
        /// <summary>
        /// Empty means no reader is attached and no context is held; IsConnected, Stop, Dispose and
        /// liveCheck all test this.
        /// </summary>
        private string _readerName = "";

        private Thread _liveCheckThread;
        private volatile bool _liveThreadStop;

        /// <summary>
        /// Last reported card ID; a card is reported only when its ID differs from this. liveCheck
        /// clears it after 2000 ms without a new read and on any exception, and subclasses may
        /// clear it too.
        /// </summary>
        protected string previdm = "";

        private HMACMD5 hmacmd5;
        private bool _hash;
        private string _hashKey;
        /// <summary>
        /// Time of the last newly reported ID, or of Start; the 2000 ms reset of previdm is
        /// measured from here.
        /// </summary>
        private DateTime _readTime;

        int retCode;

        IntPtr hContext;
        IntPtr hCard;
        int Protocol;
        /// <summary>
        /// One-element state array passed to SCardGetStatusChange and reused on every pass.
        /// </summary>
        ModWinsCard.SCARD_READERSTATE[] readerState = new ModWinsCard.SCARD_READERSTATE[1];

        ModWinsCard.SCARD_IO_REQUEST ioRequest;
        byte[] _sendData = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
        /// <summary>
        /// 263-byte receive buffer; liveCheck declares only 262 of them as the response length.
        /// </summary>
        byte[] _responseData = new byte[0x107];

        protected abstract bool CheckReaderName(string name);

        /// <summary>
        /// Repeated calls replace _param and the HMAC object but start no second thread while one
        /// exists.
        /// </summary>
        public override void Start(ReaderParameter param)
        {
            _param = param;

            _hash = false;
            _hashKey = "";
            if (_hashKey.Length > 0)
            {
                hmacmd5 = new HMACMD5(System.Text.Encoding.ASCII.GetBytes(_hashKey));
            }
            else
            {
                hmacmd5 = new HMACMD5(System.Text.Encoding.ASCII.GetBytes("HASH_KEY_PLACEHOLDER"));
            }

            if (_liveCheckThread == null)
            {
                _readTime = DateTime.Now;

                _liveCheckThread = new Thread(new ThreadStart(liveCheck));
                _liveCheckThread.IsBackground = true;
                _liveThreadStop = false;
                _liveCheckThread.Start();
            }
        }

        public override bool IsConnected()
        {
            return !_readerName.Equals("");
        }

        /// <summary>
        /// Join must finish before the context is released so the poll thread cannot use a released
        /// hContext; it may wait through several seconds of the loop's sleeps.
        /// </summary>
        public override void Stop()
        {
            if (_liveCheckThread != null)
            {
                _liveThreadStop = true;
                _liveCheckThread.Join();
                _liveCheckThread = null;

                if(!_readerName.Equals(""))
                {
                    _readerName = "";
                    ModWinsCard.SCardReleaseContext(hContext);                    
                    OnDisconnected();
                }
            }
        }

        /// <summary>
        /// Releases the context only while a reader name is held, because liveCheck already
        /// releases it whenever no reader matched or a call failed.
        /// </summary>
        public void Dispose()
        {
            if (!_readerName.Equals(""))
            {
                ModWinsCard.SCardReleaseContext(hContext);
            }
        }

        private void liveCheck()
        {
            int byteIndex;
            int numChars = 0;

            string readerName = "";

            while (!_liveThreadStop)
            {
                try
                {
                    bool readCard = false;

                    if (_readerName.Equals(""))
                    {
                        try
                        {
                            // A new context is set up on every pass while no reader is known and
                            // released again when no reader matches; on failure the pass ends and
                            // the loop sleeps 2000 ms.
                            retCode = ModWinsCard.SCardEstablishContext(ModWinsCard.SCARD_SCOPE_USER, 0, 0, ref hContext);
                            if (retCode == ModWinsCard.SCARD_S_SUCCESS)
                            {
                                // The first call passes no buffer so numChars receives the size
                                // needed; the second call fills a buffer of that size.
                                retCode = ModWinsCard.SCardListReaders(hContext, null, null, ref numChars);
                                if (retCode == ModWinsCard.SCARD_S_SUCCESS)
                                {
                                    byte[] bytes = new byte[numChars];
                                    retCode = ModWinsCard.SCardListReaders(hContext, null, bytes, ref numChars);

                                    if (retCode == ModWinsCard.SCARD_S_SUCCESS)
                                    {
                                        readerName = "";
                                        byteIndex = 0;
                                        // The buffer holds zero-terminated names ended by one
                                        // extra zero. Example: bytes 'A','B',0,'C',0,0 yield "AB"
                                        // then "C", and the outer loop stops at the final zero.
                                        // Each accepted name raises OnConnected, so with two
                                        // matches the later one stays in _readerName.
                                        while (bytes[byteIndex] != 0)
                                        {
                                            while (bytes[byteIndex] != 0)
                                            {
                                                readerName = readerName + (char)bytes[byteIndex];
                                                byteIndex = byteIndex + 1;
                                            }

                                            logger.Debug(readerName);

                                            if (CheckReaderName(readerName))
                                            {
                                                _readerName = readerName;
                                                OnConnected();
                                            }
                                            readerName = "";
                                            byteIndex = byteIndex + 1;
                                        }
                                    }
                                }
                                // With no accepted reader the context is released here, so the
                                // next pass establishes a fresh one.
                                if (_readerName.Equals(""))
                                {
                                    ModWinsCard.SCardReleaseContext(hContext);
                                }
                            }
                        }
                        catch
                        {

                        }
                    }
                    else
                    {
                        // SCARD_STATE_UNAWARE with a zero timeout makes the call return the
                        // current state at once instead of waiting for a change.
                        readerState[0].RdrName = _readerName;
                        readerState[0].RdrCurrState = ModWinsCard.SCARD_STATE_UNAWARE;
                        retCode = ModWinsCard.SCardGetStatusChange(hContext, 0, readerState, readerState.Length);
                        if (retCode == ModWinsCard.SCARD_S_SUCCESS && (readerState[0].RdrEventState & ModWinsCard.SCARD_STATE_PRESENT) > 0)
                        {
                            retCode = ModWinsCard.SCardConnect(hContext, _readerName, ModWinsCard.SCARD_SHARE_SHARED, ModWinsCard.SCARD_PROTOCOL_T0 | ModWinsCard.SCARD_PROTOCOL_T1, ref hCard, ref Protocol);

                            if (retCode == ModWinsCard.SCARD_S_SUCCESS)
                            {
                                ioRequest.dwProtocol = Protocol;
                                ioRequest.cbPciLength = 8;
                                Int32 responseLength = 0x106;
                                // Sends the five bytes of _sendData and receives the reply into
                                // _responseData.
                                retCode = ModWinsCard.SCardTransmit(hCard, ref ioRequest, _sendData, 5, ref ioRequest, _responseData, ref responseLength);

                                if (retCode == ModWinsCard.SCARD_S_SUCCESS)
                                {
                                    // A reply counts only when it holds data beyond the two
                                    // trailing status bytes and those are 0x90 0x00; they are then
                                    // cut off before hashing or formatting.
                                    if (responseLength > 2 && (_responseData[responseLength - 2] == 0x90 && _responseData[responseLength - 1] == 0x00))
                                    {
                                        readCard = true;

                                        responseLength = responseLength - 2;

                                        byte[] bytes = new byte[responseLength];
                                        Array.Copy(_responseData, 0, bytes, 0, responseLength);

                                        byte[] hashBytes;
                                        if (_hash)
                                        {
                                            hashBytes = hmacmd5.ComputeHash(bytes);
                                        }
                                        else
                                        {
                                            hashBytes = bytes;
                                        }

                                        // Example: ID bytes 01 2E become "01-2E", then "012E".
                                        string curidm = BitConverter.ToString(hashBytes).ToUpper().Replace("-", "");

                                        // A card left on the reader gives the same string on every
                                        // poll, so FindTag fires once per placement.
                                        if (!curidm.Equals(previdm))
                                        {
                                            _readTime = DateTime.Now;
                                            previdm = curidm;
                                            OnFindTag(previdm);
                                        }
                                    }
                                }

                                retCode = ModWinsCard.SCardDisconnect(hCard, ModWinsCard.SCARD_LEAVE_CARD);

                                // Pause after each card access, on top of the 300 ms loop sleep.
                                Thread.Sleep(1500);
                            }
                        }

                        // retCode holds the result of the last call made: SCardDisconnect's after
                        // a connect, otherwise that of SCardConnect or SCardGetStatusChange. Any
                        // failure there is treated as losing the reader, and the next pass
                        // searches for it again.
                        if (retCode != ModWinsCard.SCARD_S_SUCCESS)
                        {
                            ModWinsCard.SCardReleaseContext(hContext);
                            _readerName = "";
                            OnDisconnected();
                        }

                        // Example: a card read at t=0 and lifted at t=3 s is cleared on the next
                        // empty pass, so placing it again reports it again; lifted at 0.5 s and
                        // replaced at 1 s, previdm is still set and no second FindTag fires.
                        if( !readCard )
                        {
                            if( (DateTime.Now - _readTime).TotalMilliseconds > 2000)
                            {
                                previdm = "";
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception clears the last ID, so a card still in place is reported
                    // again.
                    previdm = "";
                    Thread.Sleep(1500);
                }

                // Searches for a reader every 2 s, and polls an attached reader every 300 ms.
                if (_readerName.Equals(""))
                {
                    Thread.Sleep(2000);
                }
                else
                {
                    Thread.Sleep(300);
                }
            }
        }
    }
}
