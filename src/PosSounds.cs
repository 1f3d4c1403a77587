using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    // UI click sound: the embedded click WAV, softened once at start-up and
    // played off the UI thread whenever a clickable control is released.
    internal static class PosSounds
    {
        /// <summary>
        /// Taps that come within this many milliseconds of the last accepted tap are dropped.
        /// </summary>
        const int ClickGapMs = 40;

        const int WmLButtonUp = 0x0202;
        const uint SndSync = 0x0000, SndNoDefault = 0x0002, SndMemory = 0x0004;

        [DllImport("winmm.dll", SetLastError = true)]
        static extern bool PlaySound(byte[] pszSound, IntPtr hmod, uint fdwSound);

        static byte[] clickWav;
        static int lastClickTick;
        static int playBusy;
        static bool uiHooked;

        // Quieter render of the click WAV (0–100, percent). The embedded 16-bit
        // PCM data is scaled before playback.
        private const int GainPercent = 35;

        public static void Init()
        {
            // A second call keeps the first softened copy.
            if (clickWav != null) return;
            using (var s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("sound.pos_click.wav"))
            {
                // Without the resource, clickWav stays null and PlayClick does nothing.
                if (s == null) return;
                var raw = ReadAll(s);
                clickWav = SoftenWav(raw, GainPercent) ?? raw;
            }
        }

        // Call once after Init(): plays the click on every completed click on
        // a clickable control.
        public static void HookUiClicks()
        {
            // The filter is added only once, so calling this twice does not double every click.
            if (uiHooked) return;
            uiHooked = true;
            Application.AddMessageFilter(new UiClickFilter());
        }

        // Rapid taps don't pile up machine-gun style.
        public static void PlayClick()
        {
            var wav = clickWav;
            if (wav == null || wav.Length == 0) return;

            var now = Environment.TickCount;
            // Int subtraction still gives the right gap when TickCount wraps to negative.
            if (now - lastClickTick < ClickGapMs) return;
            lastClickTick = now;

            // At most one playback at a time. A tap during playback is dropped, not queued.
            if (Interlocked.CompareExchange(ref playBusy, 1, 0) != 0) return;
            // UI thread never waits on the sound device.
            ThreadPool.QueueUserWorkItem(PlaySync, wav);
        }

        private static void PlaySync(object state)
        {
            try
            {
                // SndSync blocks this pool thread for the length of the sound, which keeps
                // playBusy set until the click has finished.
                PlaySound((byte[])state, IntPtr.Zero,
                    SndMemory | SndSync | SndNoDefault);
            }
            catch { }
            finally
            {
                // Released in finally so that a failed play cannot leave every later click silent.
                Interlocked.Exchange(ref playBusy, 0);
            }
        }

        static byte[] ReadAll(Stream s)
        {
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // Scale the 16-bit PCM payload in a copy (manifest bytes must stay
        // immutable). WAVE is RIFF; we find the "data" chunk and only touch
        // its payload words.
        private static byte[] SoftenWav(byte[] wav, int gainPercent)
        {
            // Under 44 bytes cannot hold the RIFF header plus a chunk. A gain of 100 or more
            // leaves the sound unchanged.
            if (wav == null || wav.Length < 44 || gainPercent >= 100) return wav;
            if (wav[0] != 'R' || wav[8] != 'W') return wav; // RIFF ... WAVE

            int dataStart = -1, dataLen = 0;
            // Chunks start after the 12-byte RIFF/size/WAVE header. Each chunk is a 4-byte id, a
            // 4-byte little-endian length, then the payload.
            int cursor = 12;
            while (cursor + 8 <= wav.Length)
            {
                int len = BitConverter.ToInt32(wav, cursor + 4);
                // A negative length or a payload running past the end stops the scan, and the
                // bytes come back unchanged.
                if (len < 0) break;
                int payload = cursor + 8;
                int next = payload + len;
                if (next > wav.Length) break;
                if (wav[cursor + 0] == 'd' && wav[cursor + 1] == 'a'
                    && wav[cursor + 2] == 't' && wav[cursor + 3] == 'a')
                {
                    dataStart = payload; dataLen = len; break;
                }
                // Example: a 27-byte chunk at 12 puts the next chunk at 12 + 8 + 27 + 1 = 48.
                cursor = next + (len & 1); // chunks are word-aligned
            }
            // The payload must be whole 16-bit samples, or the bytes come back unchanged.
            if (dataStart < 0 || dataLen < 2 || (dataLen & 1) != 0) return wav;

            var copy = (byte[])wav.Clone();
            int samples = dataLen / 2;
            // The last few samples are zeroed so the click ends without a pop.
            int tail = Math.Min(samples, 8);
            for (int i = 0; i < samples; i++)
            {
                int offset = dataStart + i * 2;
                int v = (short)(copy[offset] | copy[offset + 1] << 8);
                // Example: -20000 at 35% gives -7000. Integer division truncates toward zero.
                int scaled = v * gainPercent / 100;
                if (i >= samples - tail) scaled = 0; // end = 0, no end-pop
                if (scaled > short.MaxValue) scaled = short.MaxValue;
                if (scaled < short.MinValue) scaled = short.MinValue;
                copy[offset] = (byte)(scaled & 0xFF);
                copy[offset + 1] = (byte)((scaled >> 8) & 0xFF);
            }
            return copy;
        }

        private sealed class UiClickFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                // Only left-button release counts. Returning false always lets the message reach
                // the control.
                if (m.Msg != WmLButtonUp) return false;
                var owner = Control.FromHandle(m.HWnd);
                if (owner == null || !owner.Visible) return false;
                if (!ShouldPlay(owner)) return false;
                PosSounds.PlayClick();
                return false;
            }

            private static bool ShouldPlay(Control leaf)
            {
                // Text editors get no click, and a disabled ancestor stays
                // silent like a dead button.
                if (leaf is TextBoxBase) return false;
                // Walks from the clicked control up its parents, and the first rule that matches
                // decides. A text box or a disabled ancestor is checked before the type, so a
                // disabled button stays silent.
                for (Control c = leaf; c != null; c = c.Parent)
                {
                    if (c is TextBoxBase) return false;
                    if (!c.Enabled) return false;
                    if (c is FlatButton || c is IButtonControl) return true;
                    if (c is PaintedControl || c is ToggleRow || c is Segmented)
                        return true;
                    if (c is ListBox || c is ListView) return true;
                }
                return false;
            }
        }
    }
}
