/*
 * Resolves an image for a URL through three tiers: a decoded copy in memory, a file on disk named
 * by the URL's SHA-1 hex, or a background HTTP download. Get returns null whenever the image is
 * not ready yet. In that case the download writes a ".part" file, renames it, then goes back to
 * the UI thread to repaint the given control and, for a PictureBox, set its image. A download
 * fills only the disk tier; the next Get decodes that file and adds it to Memory. Memory and
 * Pending are each guarded by locking on the collection itself.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    // Tiny on-disk image cache. Images load in the background and the owning control
    // repaints when one lands; the disk copy makes the second render instant.
    internal static class ImageCache
    {
        /// <summary>
        /// Decoded images keyed by URL; entries are added only on a disk hit.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Image> Memory = new System.Collections.Generic.Dictionary<string, Image>();
        /// <summary>
        /// URLs with a download in flight, so a repeated Get for the same URL returns null rather
        /// than queueing a second download; the finally block removes the URL so a failed download
        /// can be tried again later.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Pending = new System.Collections.Generic.HashSet<string>();

        public static Image Get(string url, Control refresh)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            lock (Memory)
            {
                Image have;
                if (Memory.TryGetValue(url, out have)) return have;
            }

            string path = System.IO.Path.Combine(AppState.Dir, "images", Hash(url) + ".img");
            if (System.IO.File.Exists(path))
            {
                try
                {
                    // Image.FromFile keeps the file open until disposed, so a detached Bitmap copy
                    // is cached and returned instead.
                    using (Image img = Image.FromFile(path))
                    {
                        Bitmap copy = new Bitmap(img);
                        lock (Memory) Memory[url] = copy;
                        return copy;
                    }
                }
                catch { return null; }
            }

            lock (Pending) { if (!Pending.Add(url)) return null; }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    // Milliseconds; applies to waiting for GetResponse.
                    req.Timeout = 8000;
                    req.Method = "GET";
                    string part = path + ".part";
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream stream = resp.GetResponseStream())
                    using (FileStream file = System.IO.File.Create(part))
                    {
                        byte[] buffer = new byte[8192];
                        int n;
                        while (stream != null && (n = stream.Read(buffer, 0, buffer.Length)) > 0) file.Write(buffer, 0, n);
                        // ContentLength is -1 when the server sends no length; otherwise a short
                        // body, say 32768 bytes of 50000, throws so the .part file is never
                        // renamed.
                        if (resp.ContentLength >= 0 && file.Length != resp.ContentLength) throw new IOException("download broke off");
                    }
                    System.IO.File.Move(part, path);   // only a whole download takes the cache's name
                    // BeginInvoke runs the callback on the control's UI thread; the repaint can
                    // call Get again and hit the disk copy.
                    if (refresh != null && !refresh.IsDisposed)
                        refresh.BeginInvoke((Action)(() =>
                        {
                            refresh.Invalidate();
                            PictureBox box = refresh as PictureBox;
                            if (box != null && System.IO.File.Exists(path))
                            {
                                // Same detached-copy step as the disk path, so the cached file
                                // stays unlocked.
                                using (Image img = Image.FromFile(path)) box.Image = new Bitmap(img);
                            }
                        }));
                }
                catch (Exception ex) { AppState.Log("image " + ex.Message); }
                finally { lock (Pending) Pending.Remove(url); }
            });
            return null;
        }

        /// <summary>
        /// Lowercase hex of the SHA-1 over the URL's UTF-8 bytes, always 40 characters, giving a
        /// file name that contains no characters from the URL itself.
        /// </summary>
        private static string Hash(string url)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
                StringBuilder b = new StringBuilder();
                foreach (byte x in h) b.Append(x.ToString("x2"));
                return b.ToString();
            }
        }
    }
}
