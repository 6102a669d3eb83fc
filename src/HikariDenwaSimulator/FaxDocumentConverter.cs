/*
 * Converts a PDF or raster image into a multi-page TIFF with CCITT Group 3 compression at fax
 * resolution, saved in a fresh temporary folder. PrepareAsync runs the work on a dedicated STA
 * background thread and reports through a TaskCompletionSource. Prepare either renders each PDF
 * page with Windows.Data.Pdf or decodes each image frame. NormalizePage then centres each page on
 * a white fax-sized canvas and reduces it to 1-bit black and white. The returned
 * PreparedFaxDocument owns the temporary file and deletes it and its folder when disposed.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using WinRect = System.Windows.Rect;

namespace HikariDenwaSimulator;

internal static class FaxDocumentConverter
{
    /// <summary>
    /// 1728 by 2292 pixels at 204 by 196 dpi gives a page of about 8.47 by 11.69 inches.
    /// </summary>
    internal const int PageWidth = 1728;
    internal const int PageHeight = 2292;
    internal const double HorizontalDpi = 204;
    internal const double VerticalDpi = 196;
    /// <summary>
    /// CheckPageCount rejects documents with fewer than 1 or more than this many pages before any
    /// page is rendered.
    /// </summary>
    internal const int MaximumPages = 50;

    private static readonly HashSet<string> Extensions =
        new(StringComparer.OrdinalIgnoreCase) { ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };

    internal static bool IsSupported(string path) => Extensions.Contains(Path.GetExtension(path));

    public static Task<PreparedFaxDocument> PrepareAsync(string sourcePath, CancellationToken token = default)
    {
        // Asynchronous continuations keep awaiting code from running on the STA thread, so that
        // thread can finish as soon as it sets the result.
        var completion = new TaskCompletionSource<PreparedFaxDocument>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // WPFの描画はSTAを要するため、専用のSTAスレッドで動かす。
        var thread = new Thread(() =>
        {
            // Every outcome is routed into the completion source. Cancellation becomes a cancelled
            // task that carries the caller's token.
            try { completion.SetResult(Prepare(sourcePath, token)); }
            catch (OperationCanceledException) { completion.SetCanceled(token); }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true, Name = "FAX原稿変換" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static PreparedFaxDocument Prepare(string sourcePath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!IsSupported(sourcePath))
        {
            throw new NotSupportedException("PDF・PNG・JPEG・BMP・TIFFの原稿を選択してください。");
        }

        // The full path is what the result records as SourcePath.
        sourcePath = Path.GetFullPath(sourcePath);
        using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var tiffEncoder = new TiffBitmapEncoder
        {
            Compression = TiffCompressOption.Ccitt3
        };

        if (Path.GetExtension(sourcePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            using var randomAccess = input.AsRandomAccessStream();
            // Blocking on the WinRT call is acceptable here because it runs on the dedicated
            // conversion thread, not the UI thread.
            var document = PdfDocument.LoadFromStreamAsync(randomAccess).AsTask(token).GetAwaiter().GetResult();
            CheckPageCount((int)document.PageCount);
            for (uint index = 0; index < document.PageCount; index++)
            {
                token.ThrowIfCancellationRequested();
                using var page = document.GetPage(index);
                using var stream = new InMemoryRandomAccessStream();
                // The smaller ratio makes the render fit both dimensions. For a 600 by 800 page,
                // 1728/600 is 2.88 and 2292/800 is 2.865, so it renders at 1719 by 2292.
                var scale = Math.Min(PageWidth / page.Size.Width, PageHeight / page.Size.Height);
                var options = new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * scale)),
                    DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * scale)),
                    BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 }
                };
                page.RenderToStreamAsync(stream, options).AsTask(token).GetAwaiter().GetResult();
                using var rendered = stream.AsStreamForRead();
                // The rendered stream is rewound so the decoder reads from its start.
                rendered.Position = 0;
                // OnLoad decodes the whole image up front, so the frame outlives the streams
                // disposed at the end of this iteration.
                var decoder = BitmapDecoder.Create(
                    rendered, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // The PDF page size, not the rendered pixel size, is passed, so placement follows
                // the page's own proportions.
                tiffEncoder.Frames.Add(NormalizePage(decoder.Frames[0], page.Size.Width, page.Size.Height));
            }
        }
        else
        {
            var decoder = BitmapDecoder.Create(
                input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            CheckPageCount(decoder.Frames.Count);
            foreach (var frame in decoder.Frames)
            {
                token.ThrowIfCancellationRequested();
                // frame.Width and Height are in WPF device-independent units of 1/96 inch.
                tiffEncoder.Frames.Add(NormalizePage(frame, frame.Width, frame.Height));
            }
        }

        token.ThrowIfCancellationRequested();
        // A new GUID folder per conversion keeps concurrent conversions apart.
        // PreparedFaxDocument.Dispose removes this folder.
        var directory = Path.Combine(Path.GetTempPath(), "PRIVEVIO", "SimulatorFax", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var result = new PreparedFaxDocument(sourcePath, Path.Combine(directory, "document.tif"), tiffEncoder.Frames.Count);
        try
        {
            using (var output = new FileStream(result.TiffPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                tiffEncoder.Save(output);
            }
            // A cancellation that arrives after saving still reaches the catch below, which
            // deletes the file.
            token.ThrowIfCancellationRequested();
            return result;
        }
        catch
        {
            // Any failure or cancellation deletes the partly written TIFF and its folder before
            // rethrowing.
            result.Dispose();
            throw;
        }
    }

    private static void CheckPageCount(int count)
    {
        if (count is < 1 or > MaximumPages)
            throw new InvalidDataException($"原稿は1～{MaximumPages}ページで指定してください。");
    }

    private static BitmapFrame NormalizePage(BitmapSource source, double width, double height)
    {
        if (width <= 0 || height <= 0 || !double.IsFinite(width) || !double.IsFinite(height))
        {
            throw new InvalidDataException("原稿のページサイズを読み取れません。");
        }

        // These express the fax page in 96-per-inch units: about 813.2 by 1122.6. The 10 mm margin
        // is about 37.8 units, split across both sides once the image is centred.
        const double pageWidthUnits = PageWidth / HorizontalDpi * 96.0;
        const double pageHeightUnits = PageHeight / VerticalDpi * 96.0;
        const double marginUnits = 10.0 / 25.4 * 96.0;
        // For a 600 by 800 source, the ratios are 775.4/600 = 1.292 and 1084.8/800 = 1.356. The
        // smaller one, 1.292, yields a 775.4 by 1033.8 image placed at about (18.9, 44.4).
        var scale = Math.Min(
            (pageWidthUnits - marginUnits) / width,
            (pageHeightUnits - marginUnits) / height);
        var imageArea = new WinRect(
            (pageWidthUnits - width * scale) / 2,
            (pageHeightUnits - height * scale) / 2,
            width * scale, height * scale);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The whole page is filled white first, so the margins around the image come out
            // white.
            context.DrawRectangle(Brushes.White, null,
                new WinRect(0, 0, pageWidthUnits, pageHeightUnits));
            context.DrawImage(source, imageArea);
        }

        // The target has the fax pixel dimensions and dpi, so the unit layout above maps exactly
        // onto 1728 by 2292 pixels.
        var pageBitmap = new RenderTargetBitmap(
            PageWidth, PageHeight, HorizontalDpi, VerticalDpi, PixelFormats.Pbgra32);
        pageBitmap.Render(visual);
        var converted = new FormatConvertedBitmap(pageBitmap, PixelFormats.BlackWhite, null, 0);
        // At one bit per pixel, rounded up to whole bytes, a row is (1728 + 7) / 8 = 216 bytes.
        var stride = (PageWidth + 7) / 8;
        var pixels = new byte[stride * PageHeight];
        converted.CopyPixels(pixels, stride, 0);
        // The pixels are copied into a standalone bitmap, so the frame no longer depends on the
        // visual. Freezing makes it immutable and usable from other threads.
        var result = BitmapFrame.Create(BitmapSource.Create(
            PageWidth, PageHeight, HorizontalDpi, VerticalDpi, PixelFormats.BlackWhite,
            BitmapPalettes.BlackAndWhite, pixels, stride));
        result.Freeze();
        return result;
    }
}

/// <summary>
/// Represents one converted TIFF. It holds the original path and page count, and disposing it
/// removes the temporary output.
/// </summary>
internal sealed class PreparedFaxDocument : IDisposable
{
    public PreparedFaxDocument(string sourcePath, string tiffPath, int pageCount)
    {
        SourcePath = sourcePath;
        TiffPath = tiffPath;
        PageCount = pageCount;
    }

    public string SourcePath { get; }
    public string TiffPath { get; }
    public int PageCount { get; }

    public void Dispose()
    {
        // Cleanup errors are swallowed. Directory.Delete is non-recursive, so the folder is
        // removed only when it is empty after the TIFF is deleted.
        try
        {
            File.Delete(TiffPath);
            Directory.Delete(Path.GetDirectoryName(TiffPath)!);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
