/*
 * Plays one of three sounds embedded in the assembly, chosen by number, on a single static
 * background thread so callers of PlaySound never wait. Requests queue in SoundChannel and are
 * played one after another with PlaySync, in the order they were queued. Start must run before
 * Stop. Stop empties the queue, sets the close flag, sends a code 0 that matches no sound only to
 * wake the thread, and then waits for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Media;

namespace ReaderLibrary
{
    public class SoundMan
    {
        static SoundChannel _soundChannel = new SoundChannel();

        static Thread _soundThread;
        /// <summary>
        /// Set by Stop and read by the sound thread, hence volatile.
        /// </summary>
        static volatile bool _soundThreadClose = false;

        public static void Start()
        {
            _soundThread = new Thread(new ThreadStart(SoundThread));
            _soundThread.IsBackground = true;
            _soundThread.Start();
        }

        /// <summary>
        /// The queue is emptied first so Join waits at most for the sound already playing;
        /// _soundThread is still null if Start never ran.
        /// </summary>
        public static void Stop()
        {
            StopSound();

            _soundThreadClose = true;
            PlaySound(0);
            _soundThread.Join();
        }

        private static void SoundThread()
        {
            // The players are built on the sound thread from manifest resources; each case blocks
            // until its sound ends, so later requests wait their turn.
            System.Reflection.Assembly module = System.Reflection.Assembly.GetExecutingAssembly();

            SoundPlayer okSound1 = new SoundPlayer(module.GetManifestResourceStream("ReaderLibrary.Sound.ジョン(2).wav"));
            SoundPlayer okSound2 = new SoundPlayer(module.GetManifestResourceStream("ReaderLibrary.Sound.ピポーン.wav"));
            SoundPlayer okSound3 = new SoundPlayer(module.GetManifestResourceStream("ReaderLibrary.Sound.se_maoudamashii_onepoint15.wav"));

            while (!_soundThreadClose)
            {
                int code = _soundChannel.takeRequest();

                // Codes other than 1 to 3, including the wake-up 0 and the -1 returned by an empty
                // take, play nothing.
                switch (code)
                {
                    case 1:
                        okSound1.PlaySync();
                        break;
                    case 2:
                        okSound2.PlaySync();
                        break;
                    case 3:
                        okSound3.PlaySync();
                        break;                    
                }
            }
        }

        public static void PlaySound(int number)
        {
            _soundChannel.putRequest(number);
        }

        /// <summary>
        /// Drops queued requests but cannot cut short a sound already playing.
        /// </summary>
        public static void StopSound()
        {
            _soundChannel.clearRequest();
        }

        /// <summary>
        /// Same wait-and-lock queue as EventMan's ReceiveChannel, but it carries int codes.
        /// </summary>
        private class SoundChannel
        {
            readonly Queue<int> requestQueue = new Queue<int>();
            readonly object lockObject = new object();
            AutoResetEvent autoEvent = new AutoResetEvent(false);

            public void clearRequest()
            {
                System.Threading.Monitor.Enter(lockObject);
                try
                {
                    requestQueue.Clear();
                }
                catch { }
                finally
                {
                    System.Threading.Monitor.Exit(lockObject);
                }
            }

            public void putRequest(int request)
            {
                System.Threading.Monitor.Enter(lockObject);
                try
                {
                    requestQueue.Enqueue(request);
                }
                catch { }
                finally
                {
                    System.Threading.Monitor.Exit(lockObject);
                }
                autoEvent.Set();
            }

            public int takeRequest()
            {
                // Waits only when the queue looks empty; if several requests arrived while a sound
                // played, the one pending signal is enough because the rest are taken without
                // waiting.
                if (requestQueue.Count <= 0)
                {
                    autoEvent.WaitOne();
                }
                System.Threading.Monitor.Enter(lockObject);
                int result = -1;
                try
                {
                    // Dequeue throws on an empty queue, for example when StopSound cleared it
                    // after a put had signalled; the catch then leaves -1.
                    result = requestQueue.Dequeue();
                }
                catch { }
                finally
                {
                    System.Threading.Monitor.Exit(lockObject);
                }
                return result;
            }
        }
    }
}
