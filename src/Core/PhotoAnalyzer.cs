using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;

namespace SortMyPics.Core;

/// <summary>Progress reported while a folder is analysed off the UI thread.</summary>
public sealed record AnalyzeProgress(int Done, int Total, int Skipped, string Stage);

/// <summary>What analysing a folder found once it's done.</summary>
public sealed record AnalyzeResult(int Photos, int Analyzed, int AlreadyKnown, int Failed,
    int SkippedOnline, int Downloaded, int Forgotten);

/// <summary>
/// Hashes, faces and scene embeddings for every photo in a folder. The folder's files are listed
/// once and each is checked against the index. The files that are new or changed are then
/// analysed on a few background threads: each one is decoded, and what came out of it written back.
/// </summary>
public static class PhotoAnalyzer
{
    const int FaceSize = 1600;
    const int SmallSize = 512;
    const int FaceThumbMin = 1200;

    public static AnalyzeResult Run(string root, AnalyzeOptions options, PhotoIndex index,
        IProgress<AnalyzeProgress> progress, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        long lastReport = -1000;
        void report(AnalyzeProgress p, bool force = false)
        {
            long t = clock.ElapsedMilliseconds;
            // The time between reports is at least 120 ms, unless force is set. lastReport starts
            // at -1000 so the first report always goes out.
            if (!force && t - Interlocked.Read(ref lastReport) < 120) return;
            Interlocked.Exchange(ref lastReport, t);
            progress.Report(p);
        }

        report(new AnalyzeProgress(0, 0, 0, "Listing photos…"), force: true);
        var files = new List<FileInfo>();
        int skippedOnline = 0;
        foreach (var f in PathUtil.EnumerateFiles(root, options.Recurse, true, ct))
        {
            if (MediaTypes.Classify(f.Name) is not (MediaKind.Photo or MediaKind.Animation)) continue;
            if (f.Length == 0) continue;
            if (CloudFiles.Skips(f.Attributes)) { skippedOnline++; continue; }
            files.Add(f);
            if (files.Count % 100 == 0) report(new AnalyzeProgress(0, 0, 0, $"Listing photos… {files.Count:N0}"));
        }

        var scene = options.Scene ? AiModels.Scene : null;

        var work = new List<(FileInfo File, IndexedPhoto Rec)>();
        var seen = new HashSet<long>();
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var f = files[i];
            report(new AnalyzeProgress(i, files.Count, 0, $"Checking what's new… {i:N0} of {files.Count:N0}"));
            // Track registers the file or finds its record; Stale is expected to mark a size or
            // time that changed since last time.
            var rec = index.Track(f.FullName, f.Length, f.LastWriteTimeUtc.Ticks);
            seen.Add(rec.Id);
            if (rec.Stale || rec.Phash is null || (options.Faces && !rec.FacesDone)
                || (scene is not null && !rec.HasScene))
                work.Add((f, rec));
        }
        // Only records that weren't seen in this scan and whose files are really gone are dropped.
        // A file that was skipped, for example because it is online-only or empty, is still on
        // disk and is kept.
        var gone = index.PhotosUnder(root, options.Recurse)
            .Where(p => !seen.Contains(p.Id) && !File.Exists(p.Path))
            .Select(p => p.Id).ToList();
        if (gone.Count > 0) index.Forget(gone);

        // Decoding, resizing, hashing and face detection: four threads is plenty.
        int done = 0, failed = 0, downloaded = 0;
        int total = work.Count;
        report(new AnalyzeProgress(0, total, files.Count - total,
            total == 0 ? "Everything here is already analysed." : $"Analysing 0 of {total:N0}…"), force: true);
        if (total > 0)
        {
            var queue = new ConcurrentQueue<(FileInfo File, IndexedPhoto Rec)>(work);
            // Half the cores, at least one and at most four: with 8 cores that is 4 threads, with
            // 2 cores it is 1.
            int threads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
            var workers = new List<Thread>();
            Exception? fatal = null;
            for (int t = 0; t < threads; t++)
            {
                var th = new Thread(() =>
                {
                    // Each worker drains the shared queue until it is empty or cancelled; no item
                    // is taken twice.
                    while (!ct.IsCancellationRequested && queue.TryDequeue(out var item))
                    {
                        try
                        {
                            if (AnalyzeOne(item.File, item.Rec, options.Faces, scene, index, ct))
                                Interlocked.Increment(ref downloaded);
                        }
                        catch (OperationCanceledException) { return; }
                        catch (TypeInitializationException ex) { fatal ??= ex; return; }
                        catch (InvalidOperationException ex) when (ex.Message.Contains("Model")) { fatal ??= ex; return; }
                        catch { Interlocked.Increment(ref failed); }   // one photo that won't open mustn't sink the folder
                        // Counted after a failure as well, so Done reaches Total and the final
                        // report is always forced.
                        int d = Interlocked.Increment(ref done);
                        report(new AnalyzeProgress(d, total, files.Count - total, $"Analysing {d:N0} of {total:N0}…"),
                            force: d == total);
                    }
                }) { IsBackground = true, Name = $"Analyze{t}", Priority = ThreadPriority.BelowNormal };
                // Must be set before Start; an apartment state can't be changed once the thread
                // runs.
                th.SetApartmentState(ApartmentState.STA);   // ShellThumbnail borrows an STA thread for the shell calls
                th.Start();
                workers.Add(th);
            }
            foreach (var th in workers) th.Join();
            // A cancelled run throws rather than returning counts that don't cover the whole folder.
            if (fatal is not null)
                throw new InvalidOperationException("The face models couldn't be loaded: " + fatal.Message, fatal);
            ct.ThrowIfCancellationRequested();
        }
        // Analyzed counts only the photos that succeeded; a failed photo is both done and failed.
        return new AnalyzeResult(files.Count, done - failed, files.Count - total, failed,
            skippedOnline, downloaded, gone.Count);
    }

    // ---- one photo's worth of work --------------------------------------------------------

    /// <summary>
    /// Analyses one photo and writes what it learned straight away. Returns whether the file had to
    /// be fetched down from the cloud to decode it, so the caller can count what the scan brought down.
    /// </summary>
    static bool AnalyzeOne(FileInfo file, IndexedPhoto rec, bool faces, SceneEngine? scene,
        PhotoIndex index, CancellationToken ct)
    {
        string path = file.FullName;
        // A stale record needs the larger decode too, because Reset below may throw its faces
        // away.
        bool needFaces = faces && (!rec.FacesDone || rec.Stale);
        // Faces need a bigger picture than hashing and scene: 1600 against 512 on the long side.
        var (bmp, fetched) = Load(path, needFaces ? FaceSize : SmallSize, needFaces ? FaceThumbMin : 0, ct);
        if (bmp is null) throw new IOException("Couldn't decode " + path);
        using (bmp)
        {
            ulong phash = PerceptualHash.Compute(bmp);
            // A changed file whose picture still hashes the same keeps what was found before;
            // otherwise everything known about it is thrown away and redone.
            if (rec.Stale)
            {
                long length = file.Length, ticks = file.LastWriteTimeUtc.Ticks;
                // A distance of 4 bits or fewer out of 64 counts as the same picture, as when only
                // metadata was rewritten.
                if (rec.Phash is ulong old && PerceptualHash.Distance(old, phash) <= 4)
                {
                    index.Accept(rec.Id, length, ticks);
                    rec = rec with { Stale = false };
                }
                else
                {
                    index.Reset(rec.Id, length, ticks);
                    rec = rec with { Stale = false, Phash = null, Width = 0, FacesDone = false, HasScene = false };
                }
                // Worked out again because Reset may just have cleared FacesDone, so faces done
                // before the change are no longer enough.
                needFaces = faces && !rec.FacesDone;
            }

            // Width 0 marks basics that were never saved, or were just cleared by Reset.
            if (rec.Phash is null || rec.Width == 0)
            {
                // The thumbnail of a file left in the cloud isn't the photograph's size: read the real
                // one only where the file is on disk.
                var shape = fetched || !CloudFiles.IsOnlineOnly(path) ? TrueSize(path) : null;
                int w = shape?.W ?? bmp.Width;
                int h = shape?.H ?? bmp.Height;
                index.SaveBasics(rec.Id, w, h, phash);
            }
            if (scene is not null && !rec.HasScene)
                index.SaveScene(rec.Id, scene.Embed(bmp));
            if (needFaces)
            {
                var found = AiModels.Faces.Analyze(bmp);
                index.SaveFaces(rec.Id, found.Select(f => (f, Crop(bmp, f))).ToList());
            }
        }
        return fetched;
    }

    /// <summary>
    /// Decodes at the size being asked for. For a cloud placeholder the shell's cached thumbnail is
    /// used where it is big enough; only otherwise is the file fetched down, and Fetched says so.
    /// </summary>
    static (Bitmap? Bmp, bool Fetched) Load(string path, int maxSize, int minUseful, CancellationToken ct)
    {
        if (CloudFiles.IsOnlineOnly(path))
        {
            var thumb = ShellThumbnail.Get(path, maxSize, onlyIfCached: true);
            // A cached thumbnail is good enough once its long side reaches the smaller of
            // minUseful and maxSize. When faces are needed that is min(1200, 1600) = 1200;
            // otherwise minUseful is 0, so any cached thumbnail will do.
            if (thumb is not null && Math.Max(thumb.Width, thumb.Height) >= Math.Min(minUseful, maxSize))
                return (thumb, false);
            thumb?.Dispose();
            // The fetch is held only while decoding; disposing it ends the fetch.
            using (CloudFiles.Fetch(path, ct, true))
                return (Decode(path, maxSize), true);
        }
        return (Decode(path, maxSize), false);
    }

    static (int W, int H)? TrueSize(string path)
    {
        if (!MediaTypes.CanDecode(path)) return null;
        try
        {
            // Sharing read-write and delete lets other programs keep the file open, or move it,
            // while the header is read.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Skipping validation and colour management keeps this to reading the header and
            // properties.
            using var img = Image.FromStream(s, useEmbeddedColorManagement: false, validateImageData: false);
            // 0x0112 is the EXIF orientation tag. Values 5 to 8 mean the picture is turned a
            // quarter, so width and height swap: a 4000×3000 frame tagged 6 is stored as
            // 3000×4000.
            int o = img.PropertyIdList.Contains(0x0112) ? BitConverter.ToUInt16(img.GetPropertyItem(0x0112)!.Value, 0) : 1;
            return o is 5 or 6 or 7 or 8 ? (img.Height, img.Width) : (img.Width, img.Height);
        }
        catch { return null; }
    }

    static Bitmap? Decode(string path, int maxSize)
    {
        var bmp = MediaTypes.CanDecode(path) ? ImageLoader.Decode(path, maxSize) : null;
        // Falls back to the shell's renderer, even uncached, for formats ImageLoader can't handle
        // or fails on.
        return bmp ?? ShellThumbnail.Get(path, maxSize, onlyIfCached: false);
    }

    // a square around the face, a little looser than the box the detector reports, stored as a
    // small JPEG
    static byte[] Crop(Bitmap photo, DetectedFace f)
    {
        // The face box is given as fractions of the photo, so it is scaled to pixels here.
        float cx = (f.X + f.W / 2) * photo.Width, cy = (f.Y + f.H / 2) * photo.Height;
        // The square side is 1.45 times the longer side of the box. A 100×140 px face gives a 203
        // px square.
        float s = Math.Max(f.W * photo.Width, f.H * photo.Height) * 1.45f;
        using var small = new Bitmap(128, 128, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(small))
        {
            // Parts of the square that fall outside the photo stay this dark fill.
            g.Clear(Color.FromArgb(24, 27, 34));
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(photo, new Rectangle(0, 0, 128, 128), new RectangleF(cx - s / 2, cy - s / 2, s, s), GraphicsUnit.Pixel);
        }
        using var ms = new MemoryStream();
        // Throws if no JPEG encoder is installed; the caller counts that photo as failed.
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var q = new EncoderParameters(1);
        q.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
        small.Save(ms, jpeg, q);
        return ms.ToArray();
    }
}
