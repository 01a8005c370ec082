// Stand-in for the sound output library (Audio). There is no sound card here, so an output plays
// in silence but keeps real time: Open reads the WAV header for the sound's length, and Play raises
// OnPlaybackStopped from a timer thread once that length has passed, as a device thread would.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Audio {
    public class CTesterInterface {
        private int dataInterval = 20;

        /// <summary>
        /// How often, in milliseconds, an output takes its next data.
        /// </summary>
        public void SetDataInterval(int interval) {
            dataInterval = interval;
        }

        public ExternalOutputControl OpenOutput(string device, object format) {
            return new ExternalOutputControl(device, dataInterval);
        }
    }

    public class ExternalOutputControl : IDisposable {
        public delegate void OnPlaybackStoppedHandler();
        public event OnPlaybackStoppedHandler OnPlaybackStopped;

        private readonly int dataInterval;
        private Timer timer;
        private int played;  // bumped by every stop, so that a tick of a stopped sound raises nothing
        private int length;  // milliseconds

        internal ExternalOutputControl(string device, int dataInterval) {
            Device = device;
            this.dataInterval = dataInterval;
        }

        public string Device { get; }
        public string FileName { get; private set; }

        public void Open(string file) {
            Pause();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file))) {
                reader.ReadBytes(12); // "RIFF", its size, "WAVE"
                int byteRate = 0;
                while (true) {
                    string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    if (chunk == "data") {
                        length = (int)(size * 1000L / byteRate);
                        break;
                    }
                    byte[] data = reader.ReadBytes(size + (size & 1));
                    if (chunk == "fmt ")
                        byteRate = BitConverter.ToInt32(data, 8);
                }
            }
            FileName = file;
        }

        public void Play() {
            lock (this) {
                Pause();
                int sound = played;
                DateTime end = DateTime.Now.AddMilliseconds(length);
                timer = new Timer(state => {
                    lock (this) {
                        if (sound != played || DateTime.Now < end)
                            return;
                        Pause();
                    }
                    OnPlaybackStopped?.Invoke();
                }, null, dataInterval, dataInterval);
            }
        }

        /// <summary>
        /// Stops the sound without raising OnPlaybackStopped.
        /// </summary>
        public void Pause() {
            lock (this) {
                played++;
                if (timer != null)
                    timer.Dispose();
                timer = null;
            }
        }

        public void Dispose() {
            Pause();
        }
    }
}
