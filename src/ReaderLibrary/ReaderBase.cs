/*
 * Defines the event data, the settings and the abstract base shared by the readers. A reader
 * subclass implements Start, Stop and IsConnected and calls the On* methods. Those wrap the
 * details into a TagEventArgs stamped with _param.ReaderNumber and invoke the matching public
 * event synchronously on the calling thread. GetReaderDefaultSetting is the factory that maps a
 * product enum value to a concrete reader.
 */
using System;
using System.IO.Ports;
using System.Reflection;

namespace ReaderLibrary
{
    /// <summary>
    /// Read-only after construction: every field is set only in a constructor and exposed through
    /// getters alone.
    /// </summary>
    public class TagEventArgs : EventArgs
    {
        public enum EventType
        {
            CONNECTED = 1,
            DISCONNECTED = 2,
            FINDTAG = 3,
            LOSTTAG = 4,
        }

        private EventType _eventType;
        private string _tagID;
        private int _readerNo;
        private int _antennaNo;

        private float _speed;
        private float _rssi;

        /// <summary>
        /// Shortcut for a find event with antenna 0; speed and RSSI stay 0.
        /// </summary>
        public TagEventArgs(string tagID, int readerNo)
        {
            _eventType = EventType.FINDTAG;
            _tagID = tagID;
            _readerNo = readerNo;
            _antennaNo = 0;
        }

        public TagEventArgs(EventType eventType, string tagID, int readerNo, int antennaNo)
        {
            _eventType = eventType;
            _tagID = tagID;
            _readerNo = readerNo;
            _antennaNo = antennaNo;
        }

        /// <summary>
        /// Only this overload sets speed and RSSI; the other constructors leave both at 0.
        /// </summary>
        public TagEventArgs(EventType eventType, string tagID, int readerNo, int antennaNo, float speed, float rssi)
        {
            _eventType = eventType;
            _tagID = tagID;
            _readerNo = readerNo;
            _antennaNo = antennaNo;
            _speed = speed;
            _rssi = rssi;
        }

        public EventType EventTypeValue
        {
            get { return _eventType; }
        }

        public string TagID
        {
            get { return _tagID; }
        }

        public int ReaderNo
        {
            get { return _readerNo; }
        }

        public int AntennaNo
        {
            get { return _antennaNo; }
        }

        public float Speed
        {
            get { return _speed; }
        }

        public float RSSI
        {
            get { return _rssi; }
        }
    }

    /// <summary>
    /// Plain settings holder; of its fields, the shown readers and On* methods read only
    /// ReaderNumber.
    /// </summary>
    public class ReaderParameter
    {
        public int ReaderNumber;

        public int COMPort;
        public string IPAddress;
        public int StreamPort;

        public float Power;

        public int PollingTime;
        public int PersistTime;

        public string AntennaSequence;
        public string SpeedFilter;
        public string RSSIFilter;

        public bool EnableTrigger;
    }

    public abstract class ReaderBase
    {
        /// <summary>
        /// Starts with default settings, so the On* methods can read ReaderNumber (0) before Start
        /// supplies real ones.
        /// </summary>
        protected ReaderParameter _param = new ReaderParameter();
        protected SerialPort _com;

        public event TagEventHandler Connected;
        public event TagEventHandler Disconnected;
        public event TagEventHandler FindTag;
        public event TagEventHandler LostTag;

        protected ReaderBase()
        {

        }

        /// <summary>
        /// Returns a new FeliCaReader for the one product value it checks and null for any other,
        /// so callers must test the result.
        /// </summary>
        public static ReaderBase GetReaderDefaultSetting(READER_PRODUCT product)
        {
            if (product == READER_PRODUCT.PASORI)
            {
                return new FeliCaReader();
            }
            else
            {
                return null;
            }
        }

        public abstract void Start(ReaderParameter param);

        public abstract void Stop();

        public abstract bool IsConnected();

        /// <summary>
        /// Each On* method checks for null first because an event with no subscribers is null;
        /// handlers run synchronously, so under PCSC they block the polling thread until they
        /// return.
        /// </summary>
        public void OnConnected()
        {
            if (Connected != null)
            {
                // Connection events carry an empty tag ID and antenna 0.
                Connected(this, new TagEventArgs(TagEventArgs.EventType.CONNECTED, "", _param.ReaderNumber, 0));
            }
        }

        public void OnDisconnected()
        {
            if (Disconnected != null)
            {
                Disconnected(this, new TagEventArgs(TagEventArgs.EventType.DISCONNECTED, "", _param.ReaderNumber, 0));
            }
        }

        /// <summary>
        /// The overload PCSC uses, since its cards have no antenna number.
        /// </summary>
        public void OnFindTag(string tagid)
        {
            if (FindTag != null)
            {
                FindTag(this, new TagEventArgs(tagid, _param.ReaderNumber));
            }
        }

        public void OnFindTag(string tagid, int antenna)
        {
            if (FindTag != null)
            {
                FindTag(this, new TagEventArgs(TagEventArgs.EventType.FINDTAG, tagid, _param.ReaderNumber, antenna));
            }
        }

        public void OnFindTag(string tagid, int antenna, float speed, float rssi)
        {
            if (FindTag != null)
            {
                FindTag(this, new TagEventArgs(TagEventArgs.EventType.FINDTAG, tagid, _param.ReaderNumber, antenna, speed, rssi));
            }
        }

        public void OnLostTag(string tagid)
        {
            if (LostTag != null)
            {
                // Lost events carry antenna 0.
                LostTag(this, new TagEventArgs(TagEventArgs.EventType.LOSTTAG, tagid, _param.ReaderNumber, 0));
            }
        }

        //ログ
        protected static log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
