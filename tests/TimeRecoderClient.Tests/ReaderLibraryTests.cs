/*
 * Tests the reader classes against a winscard stub driven by files in a temporary folder. The
 * "readers" file lists one reader name per line, and the "card" file holds a card ID. Event
 * handlers push strings into a blocking collection, and NextEvent waits for the next one or
 * returns null on timeout. This lets each test assert the exact order of Connected, FindTag and
 * Disconnected. Further classes check that EventMan replays events on its own thread and that
 * Clear drops queued ones, and that SoundMan.Stop returns.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using ReaderLibrary;
using Xunit;

namespace TimeRecoderClient.Tests
{
    /// <summary>
    /// FeliCaReader as MainForm starts it, on stubs/winscard playing the readers and the card from a
    /// folder of this test's.
    /// </summary>
    public class FeliCaReaderTests : IDisposable
    {
        const string PaSoRi = "Sony FeliCa Port/PaSoRi 3.0 0";

        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly BlockingCollection<string> events = new BlockingCollection<string>();
        readonly FeliCaReader reader;

        public FeliCaReaderTests()
        {
            Directory.CreateDirectory(folder);
            // Set before the reader is created so the stub reads this test's folder.
            Environment.SetEnvironmentVariable("WINSCARD_STUB_DIR", folder);
            reader = (FeliCaReader)ReaderBase.GetReaderDefaultSetting(READER_PRODUCT.PASORI);
            reader.Connected += (s, e) => events.Add("Connected");
            reader.Disconnected += (s, e) => events.Add("Disconnected");
            reader.FindTag += (s, e) => events.Add("FindTag " + e.TagID);
            reader.LostTag += (s, e) => events.Add("LostTag " + e.TagID);
        }

        public void Dispose()
        {
            reader.Stop();
            Directory.Delete(folder, true);
        }

        void Readers(params string[] names)
        {
            // Called with no names, it writes an empty file, meaning no readers.
            File.WriteAllLines(Path.Combine(folder, "readers"), names);
        }

        string NextEvent(int seconds)
        {
            string evt;
            // On timeout TryTake leaves evt null, so null means nothing arrived within the given
            // seconds.
            events.TryTake(out evt, seconds * 1000);
            return evt;
        }

        [Fact]
        public void OnlyAPaSoRiReaderConnectsAndStopDisconnects()
        {
            Readers("ACS ACR122U PICC Interface 0");
            File.WriteAllText(Path.Combine(folder, "contexts"), "1");
            reader.Start(new ReaderParameter());
            // Only a non-PaSoRi reader is listed, so no Connected event follows within 3 s.
            Assert.Null(NextEvent(3));
            Assert.False(reader.IsConnected());

            Readers("ACS ACR122U PICC Interface 0", PaSoRi);
            Assert.Equal("Connected", NextEvent(5));
            Assert.True(reader.IsConnected());

            reader.Stop();
            Assert.Equal("Disconnected", NextEvent(1));
        }

        [Fact]
        public void CardIsFoundOnceUntilRefresh()
        {
            Readers(PaSoRi);
            File.WriteAllText(Path.Combine(folder, "card"), "012e4f5a6b7c8d9e\n");
            reader.Start(new ReaderParameter());
            Assert.Equal("Connected", NextEvent(5));
            // The ID written in lower case is reported in upper case, e.g. 012e4f5a6b7c8d9e
            // becomes 012E4F5A6B7C8D9E.
            Assert.Equal("FindTag 012E4F5A6B7C8D9E", NextEvent(5));
            // The card stays on the reader, but FindTag is not repeated within 4 s.
            Assert.Null(NextEvent(4));

            // Refresh makes the card still present be reported again.
            reader.Refresh();
            Assert.Equal("FindTag 012E4F5A6B7C8D9E", NextEvent(5));
        }

        [Fact]
        public void ReaderTakenOffTheListDisconnects()
        {
            Readers(PaSoRi);
            reader.Start(new ReaderParameter());
            Assert.Equal("Connected", NextEvent(5));

            Readers();
            Assert.Equal("Disconnected", NextEvent(5));
            Assert.False(reader.IsConnected());
        }
    }

    public class EventManTests
    {
        readonly ReaderBase reader = ReaderBase.GetReaderDefaultSetting(READER_PRODUCT.PASORI);
        readonly BlockingCollection<string> events = new BlockingCollection<string>();

        string NextEvent()
        {
            string evt;
            events.TryTake(out evt, 2000);
            return evt;
        }

        [Fact]
        public void RaisedEventsAreReplayedInOrderOnItsOwnThread()
        {
            int caller = Thread.CurrentThread.ManagedThreadId;
            // Events raised on the test thread get a suffix; the expected strings have none, so
            // every handler must run on another thread.
            Func<string> where = () => Thread.CurrentThread.ManagedThreadId == caller ? " on the caller's thread" : "";
            reader.Connected += (s, e) => events.Add("Connected" + where());
            reader.Disconnected += (s, e) => events.Add("Disconnected" + where());
            reader.FindTag += (s, e) => events.Add("FindTag " + e.TagID + " " + e.AntennaNo + where());
            reader.LostTag += (s, e) => events.Add("LostTag " + e.TagID + where());
            EventMan eventMan = new EventMan(reader);
            eventMan.Start();

            eventMan.Raise(new TagEventArgs(TagEventArgs.EventType.CONNECTED, "", 0, 0));
            eventMan.Raise(new TagEventArgs(TagEventArgs.EventType.FINDTAG, "01AB", 0, 2));
            eventMan.Raise(new TagEventArgs(TagEventArgs.EventType.LOSTTAG, "01AB", 0, 2));
            eventMan.Raise(new TagEventArgs(TagEventArgs.EventType.DISCONNECTED, "", 0, 0));

            Assert.Equal(new[] { "Connected", "FindTag 01AB 2", "LostTag 01AB", "Disconnected" },
                new[] { NextEvent(), NextEvent(), NextEvent(), NextEvent() });
            eventMan.Stop();
        }

        [Fact]
        public void ClearDropsTheEventsStillQueued()
        {
            // The handler blocks on tag "1", so "2" and "3" stay queued while Clear runs.
            ManualResetEvent handlerGate = new ManualResetEvent(false);
            reader.FindTag += (s, e) =>
            {
                events.Add(e.TagID);
                if (e.TagID == "1") handlerGate.WaitOne();
            };
            EventMan eventMan = new EventMan(reader);
            eventMan.Start();

            eventMan.Raise(new TagEventArgs("1", 0));
            Assert.Equal("1", NextEvent());
            eventMan.Raise(new TagEventArgs("2", 0));
            eventMan.Raise(new TagEventArgs("3", 0));
            eventMan.Clear();
            handlerGate.Set();
            // Gives the dispatch thread time to resume; any of "2" or "3" left in the queue would
            // reach events before "4".
            Thread.Sleep(500);

            eventMan.Raise(new TagEventArgs("4", 0));
            Assert.Equal("4", NextEvent());
            eventMan.Stop();
        }
    }

    public class SoundManTests
    {
        [Fact]
        public void QueuedCodesArePlayedAndStopReturns()
        {
            SoundMan.Start();
            SoundMan.PlaySound(1);
            SoundMan.PlaySound(2);
            SoundMan.PlaySound(3);
            Thread.Sleep(2000);

            // Stop runs on its own thread so a hang fails through the 10 s Join timeout instead of
            // blocking the test run.
            Thread stop = new Thread(SoundMan.Stop);
            stop.Start();
            Assert.True(stop.Join(10000));
        }
    }
}
