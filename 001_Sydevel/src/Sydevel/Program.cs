/*
 * Command-line front end that dispatches on its first argument: rendering one raw to an image
 * file, batch export, HDR and panorama merges, metadata and lens listing, render benchmarks, and
 * synthetic test harnesses for the merge, dust-detection, perspective and HEIC encoding code. Most
 * commands take the same path: decode the raw with RawDecoder, build EditSettings from a settings
 * file or sidecar plus switch overrides, open a GpuContext and RenderPipeline, then render and
 * write. The HEIC switches are parsed before dispatch into static fields of ImageExporter, so they
 * hold for every encode later in the same process. Small helpers read switches by exact match, map
 * colour-space names, and score decoded HEIC or JPEG pixels against reference pixels.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydeVel.Core.Color;
using SydeVel.Core.Export;
using SydeVel.Core.Gpu;
using SydeVel.Core.Lens;
using SydeVel.Core.Merge;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;
using ImageMagick;

// Console harness for algorithm validation and batch use.
//  render <raw> <output> [--settings file.json] [--hdr] [--long N] [--cs srgb|p3|adobe|prophoto|rec2020]
//                        [--film id] [--nr wavelet|nlm|bilateral] [--demosaic rcd|bilinear]
//         (--hdr with a .jpg output = Ultra HDR JPEG, with a .heic output = HEIC with ISO 21496-1 gain map)
//  bench <raw>
//  batch <folder|files...> --out <dir> [--preset name] [--hdr]
//  info <raw>
//  formats
//  license                (licence, third-party notices, source code)
//  hdr <files...> [--out f.aphdr] [--deghost off|low|medium|high] [--noalign]
//  pano <files...> [--out f.aphdr] [--proj auto|spherical|cylindrical|planar]
//  perspective <raw> <outprefix>      (auto perspective: every mode as JPEG)
//  dust <raw> <outprefix> [sensitivity]
//  hdrtest <raw> <outprefix>
//  panotest <raw> <outprefix>
//  heicq <raw> [--long N] [--q 50,60,70] [--preset fast,medium] [--save dir [--crop x,y,size]]
//         (HEIC size / time / PSNR against JPEG; --q is libheif's own quality scale)
//  heiccheck <file.heic> <reference image>
// HEIC switches (any command): --wic (Windows encoder instead of libheif), --tile N (grid tile size, 0 = one
//   image), --matrix 6 (BT.601 instead of BT.709)
internal class Program
{
    /// <summary>
    /// Returns the process exit code: 0 on success, 1 when usage is printed, and 2 when a batch
    /// ends with any failed file. Only heiccheck and the scan metadata loop catch exceptions; in
    /// every other command a decode, render or parse failure propagates out of Main.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // The licence words are checked before the argument-count rule below. A lone "license",
        // "--license" or "--version", in any letter case, therefore works, although most commands
        // need at least two arguments.
        if (args.Length == 1 && args[0].ToLowerInvariant() is "license" or "--license" or "--version")
        {
            // NOTICE.txt is looked for next to the executable. When it is absent, a fixed one-line
            // notice is printed instead, and the licence and notice paths are printed either way.
            string notice = Path.Combine(AppContext.BaseDirectory, "NOTICE.txt");
            Console.WriteLine(File.Exists(notice)
                ? File.ReadAllText(notice)
                : "SYDEVEL Converter - free software under the GNU GPL version 3 or later, WITHOUT ANY WARRANTY.");
            Console.WriteLine("Licence: " + Path.Combine(AppContext.BaseDirectory, "LICENSE.txt"));
            Console.WriteLine("Third-party notices: " + Path.Combine(AppContext.BaseDirectory, "licenses",
                "THIRD-PARTY-NOTICES.txt"));
            return 0;
        }
        // Apart from the licence words handled above, a command needs at least one operand. The
        // only one-word command accepted is the exact lowercase "formats", so "FORMATS" alone
        // prints usage, while "FORMATS x" still reaches the switch through the lowercased cmd.
        if (args.Length < 2 && !(args.Length == 1 && args[0] == "formats"))
        {
            return Usage();
        }

        // Lowercasing here makes command names case-insensitive. Switch names are not lowercased,
        // because Has and Arg match them exactly.
        string cmd = args[0].ToLowerInvariant();
        // HEIC pipeline switches apply to every command that encodes.
        if (Has(args, "--wic")) ImageExporter.HeicEncoderOverride = "wic";
        // int.Parse throws on a non-numeric --tile or --matrix value before any command runs. The
        // assignments go to static fields and stay in force for the rest of the process.
        string? tile = Arg(args, "--tile"), matrix = Arg(args, "--matrix");
        if (tile != null) ImageExporter.HeicTileSize = int.Parse(tile);
        if (matrix != null) ImageExporter.HeicMatrix = int.Parse(matrix);

        // wicheic: encodes a synthetic gradient through the Windows HEIF encoder.
        // heicq: HEIC against JPEG for one raw, sized, timed and scored.
        // heiccheck: compares the two decoders' output with a reference image.
        switch (cmd)
        {
            case "wicheic":
            {
                // Width and height are read only when both are given (more than three arguments).
                // With exactly three arguments, args[2] is ignored and the size stays 1200x800.
                int w = args.Length > 3 ? int.Parse(args[2]) : 1200, h = args.Length > 3 ? int.Parse(args[3]) : 800;
                byte[] rgb = new byte[w * h * 3];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // Red ramps across x and green ramps down y, using integer division; blue
                        // is fixed at 128. For w = 1200, x = 600 gives 600*255/1200 = 127, and the
                        // last column x = 1199 gives 254, so 255 is never reached.
                        int o = (y * w + x) * 3;
                        rgb[o] = (byte)(x * 255 / w); rgb[o + 1] = (byte)(y * 255 / h); rgb[o + 2] = 128;
                    }
                // Rgb24 is three bytes per pixel with rows packed back to back, so the stride is
                // w*3, which matches the offsets written above.
                var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Rgb24, null, rgb, w * 3);
                var enc = BitmapEncoder.Create(new Guid("E1E62521-6787-405B-A339-500715B5763F")); // HeifBitmapEncoder
                enc.Frames.Add(BitmapFrame.Create(src));
                // The using block closes the stream before FileInfo reads the size, so the printed
                // length is that of the finished file.
                using (var f = File.Create(args[1])) enc.Save(f);
                Console.WriteLine($"{new FileInfo(args[1]).Length} bytes");
                return 0;
            }
            case "heiccheck":
            {
                // args[1] is the HEIC under test and args[2] is the reference image. The reference
                // is loaded outside both try blocks, so a bad reference ends the command with an
                // exception rather than a FAILED line.
                var reference = Load(args[2]);
                var refPx = Pixels(reference);
                try
                {
                    // The same HEIC is decoded twice, once through the Windows imaging decoder and
                    // once through ImageMagick. Each decode has its own try block, so one decoder
                    // failing still lets the other report.
                    var wic = Load(args[1]);
                    // MeanDiff writes its bias text with Console.Write while this interpolated
                    // string is being built. The bias bracket therefore appears on the line before
                    // the "WIC:" label.
                    Console.WriteLine($"WIC:     {wic.PixelWidth}x{wic.PixelHeight}  mean |diff| vs reference {MeanDiff(Pixels(wic), wic.PixelWidth, wic.PixelHeight, reference, refPx):0.00}");
                }
                catch (Exception e) { Console.WriteLine("WIC:     FAILED " + e.Message); }
                try
                {
                    using var m = new MagickImage(args[1]);
                    byte[] px = m.GetPixels().ToByteArray(PixelMapping.RGB)!;
                    // For a source deeper than 8 bits, ToByteArray gives two bytes per channel
                    // value. The loop keeps byte 2i+1 of each pair, which halves the array to one
                    // byte per channel, so the array lines up with the 8-bit reference. For
                    // example, 1000x1000 RGB gives 6,000,000 bytes, reduced to 3,000,000.
                    if (m.Depth > 8)
                    {
                        byte[] px8 = new byte[px.Length / 2];
                        for (int i = 0; i < px8.Length; i++) px8[i] = px[i * 2 + 1];
                        px = px8;
                    }
                    Console.WriteLine($"libheif: {m.Width}x{m.Height}  mean |diff| vs reference {MeanDiff(px, (int)m.Width, (int)m.Height, reference, refPx):0.00}  profiles: {string.Join(",", m.ProfileNames)}");
                }
                catch (Exception e) { Console.WriteLine("libheif: FAILED " + e.Message); }
                return 0;
            }
            case "heicq":
            {
                // This command renders the raw once, then encodes the same 8-bit pixels as JPEG at
                // five fixed qualities and as HEIC for every preset and quality given. It prints
                // the size, encode time and PSNR of each encode against the rendered pixels.
                var raw = RawDecoder.Decode(args[1]);
                var s = Settings(args, args[1]);
                using var gpu = new GpuContext();
                using var pipeline = new RenderPipeline(gpu);
                // The crop rectangle's size after geometry, with the crop applied, is the base
                // that ComputeSize scales from.
                var (_, _, cw, ch) = pipeline.CreateGeometry(raw, s, applyCrop: true).CropPixels;
                // ResizeValue defaults to 2048, but that default only matters when --long is
                // present, because Resize is None otherwise.
                var szOpt = new ExportSettings { Format = ExportFormat.Jpeg, Resize = Arg(args, "--long") != null ? ResizeMode.LongEdge : ResizeMode.None, ResizeValue = int.Parse(Arg(args, "--long") ?? "2048") };
                var (ow, oh) = szOpt.ComputeSize((int)cw, (int)ch);
                var img = pipeline.RenderExport(raw, s, new ExportRenderOptions { ColorSpace = szOpt.ColorSpace, Width = ow, Height = oh, EightBit = true });
                int W = img.Width, H = img.Height;
                byte[] src = new byte[W * H * 3];
                // The alpha byte of each RGBA8 pixel is dropped, which gives a packed RGB
                // reference in the same layout that Psnr decodes to. For pixel i, the bytes at
                // i*4..i*4+2 go to i*3..i*3+2.
                for (int i = 0; i < W * H; i++) for (int c = 0; c < 3; c++) src[i * 3 + c] = img.Rgba8[i * 4 + c];
                Console.WriteLine($"{W}x{H}  encoder: {ImageExporter.HeicEncoderVersion}");

                foreach (int q in new[] { 80, 85, 90, 92, 95 })
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // The JPEG encodes use default metadata settings, while the HEIC encodes below
                    // ask for MetadataMode.None.
                    byte[] jpg = ImageExporter.EncodeJpegFast(img, raw.Metadata, new ExportSettings { Format = ExportFormat.Jpeg, Quality = q });
                    Console.WriteLine($"JPEG q{q,-3}            {jpg.Length / 1048576.0,6:0.00} MB  {sw.ElapsedMilliseconds,6} ms  PSNR {Psnr(jpg, W, H, src):0.00} dB");
                }
                // --q is libheif's own quality scale.
                ImageExporter.HeicRawQuality = true;
                // Presets come as a comma-separated list, defaulting to "medium". HeicPreset and
                // HeicRawQuality are static, so they remain set after this command.
                foreach (string preset in (Arg(args, "--preset") ?? "medium").Split(','))
                {
                    ImageExporter.HeicPreset = preset;
                    // Every quality value in the list is given to int.Parse, so an empty entry
                    // such as "50,,60" throws.
                    foreach (int q in (Arg(args, "--q") ?? "50,60,70,80,90").Split(',').Select(int.Parse))
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        byte[] heic = ImageExporter.EncodeHeic(img, raw.Metadata, new ExportSettings { Format = ExportFormat.Heic, Quality = q, Metadata = MetadataMode.None });
                        Console.WriteLine($"HEIC q{q,-3} {preset,-10} {heic.Length / 1048576.0,6:0.00} MB  {sw.ElapsedMilliseconds,6} ms  PSNR {Psnr(heic, W, H, src):0.00} dB");

                        // The --save folder is not created here. File.WriteAllBytes throws when
                        // the directory does not exist.
                        string? save = Arg(args, "--save");
                        if (save != null)
                        {
                            File.WriteAllBytes(Path.Combine(save, $"q{q}_{preset}.heic"), heic);
                            string? crop = Arg(args, "--crop");
                            if (crop != null)
                            {
                                // Decoded crop, enlarged 3x with nearest-neighbour filtering.
                                var g = crop.Split(',').Select(int.Parse).ToArray();
                                // g holds x, y and size, and the crop is a size-by-size square
                                // with its top-left at x,y. For example, --crop 1000,800,64 cuts a
                                // 64x64 block and writes it enlarged to 192x192.
                                using var d = new MagickImage(heic);
                                d.Crop(new MagickGeometry(g[0], g[1], (uint)g[2], (uint)g[2]));
                                // Crop leaves a page offset on the image. Resetting it makes the
                                // written PNG start at 0,0 without a virtual-canvas offset.
                                d.ResetPage();
                                // The point filter is nearest-neighbour, so the 3x enlargement
                                // shows compression blocks and ringing as they are, without
                                // smoothing them.
                                d.FilterType = FilterType.Point;
                                d.Resize((uint)(g[2] * 3), (uint)(g[2] * 3));
                                d.Write(Path.Combine(save, $"crop_q{q}_{preset}.png"));

                                string origPath = Path.Combine(save, "crop_source.png");
                                // The uncompressed source crop is written only when the file is
                                // absent. It is shared by every quality and preset in the run and
                                // is not rewritten on later runs into the same folder.
                                if (!File.Exists(origPath))
                                {
                                    // PixelReadSettings describes the buffer as W x H, one byte
                                    // per channel, RGB order. This matches how src was packed
                                    // above.
                                    using var o = new MagickImage(src, new PixelReadSettings((uint)W, (uint)H, StorageType.Char, PixelMapping.RGB));
                                    o.Crop(new MagickGeometry(g[0], g[1], (uint)g[2], (uint)g[2]));
                                    o.ResetPage();
                                    o.FilterType = FilterType.Point;
                                    o.Resize((uint)(g[2] * 3), (uint)(g[2] * 3));
                                    o.Write(origPath);
                                }
                            }
                        }
                    }
                }
                return 0;
            }
            case "formats":
                // Every value of the ExportFormat enum is listed, together with ImageExporter's
                // report on whether that format can be written here.
                foreach (ExportFormat f in Enum.GetValues<ExportFormat>())
                {
                    Console.WriteLine($"{f,-14} {(ImageExporter.IsFormatAvailable(f) ? "yes" : "no")}");
                }
                Console.WriteLine("HEIC encoder: " + (ImageExporter.HeicEncoderVersion ?? "not available"));
                return 0;
            case "hdr" or "pano":
                MergeCli(args, cmd);
                return 0;
            case "hdrtest":
            {
                // Synthetic bracket from one frame: -2/0/+2 EV with shifts, rotation and shot noise.
                // The scene is known, so the merge is checkable.
                var raw = RawDecoder.Decode(args[1]);
                var s = Settings(args, args[1]);
                using var gpu = new GpuContext();
                using var pipeline = new RenderPipeline(gpu);
                var (w, h, frame0, geometry) = pipeline.RenderLinearFrame(raw, s, false);
                var bright = new List<float>();
                // The brightest channel of every 97th pixel is sampled, which gives a sorted
                // brightness distribution without visiting the whole frame.
                for (int i = 0; i < w * h; i += 97) bright.Add(Math.Max((float)frame0[i * 4], Math.Max((float)frame0[i * 4 + 1], (float)frame0[i * 4 + 2])));
                bright.Sort();
                // The gain maps the 98th-percentile brightness to 2.0, with a floor of 1e-4 to
                // avoid dividing by zero. For example, a percentile of 0.5 gives expGain = 4, so
                // those pixels reach 2.0: they clip at 1 in the 0 EV frame and in the +2 EV frame,
                // and only the -2 EV frame (x0.25, giving 0.5) keeps them.
                double expGain = 2.0 / Math.Max(bright[(int)(bright.Count * 0.98)], 1e-4);
                var scene = new float[w * h * 3];
                // The scene array is the unclamped, noise-free ground truth. The merge result is
                // scored against it at the end.
                for (int i = 0; i < w * h; i++) for (int c = 0; c < 3; c++) scene[i * 3 + c] = (float)((float)frame0[i * 4 + c] * expGain);
                var f0 = new LinearFrame { Width = w, Height = h, Rgba = frame0 };
                double[] expEv = [-2, 0, 2];
                (double, double, double)[] shifts = [(12, -7, 0.35), (0, 0, 0), (-9, 11, -0.4)];
                // A fixed seed makes the noise, and so the printed error figures, repeat from run
                // to run.
                var rnd = new Random(5);
                var frames = new List<LinearFrame>();
                for (int fi = 0; fi < 3; fi++)
                {
                    // The warp is a row-major 3x3 matrix that rotates a point by theta about the
                    // frame centre (cx, cy) and then adds the shift. The third column comes from
                    // expanding qa*(x-cx) - qb*(y-cy) + cx + dx.
                    double theta = shifts[fi].Item3 * Math.PI / 180;
                    double cx = w / 2.0, cy = h / 2.0;
                    double qa = Math.Cos(theta), qb = Math.Sin(theta);
                    double[] warp = [qa, -qb, cx - qa * cx + qb * cy + shifts[fi].Item1,
                        qb, qa, cy - qb * cx - qa * cy + shifts[fi].Item2, 0, 0, 1];
                    // The unshifted frame is cloned instead of warped, so it stays pixel-exact.
                    // The clone is also needed because px is changed in place below, while frame0
                    // is still read through f0 by the later warp of the third frame.
                    var px = (shifts[fi].Item1 == 0 && shifts[fi].Item2 == 0) ? (Half[])frame0.Clone() : MergeUtil.WarpFrame(f0, warp, w, h);
                    // The exposure gains come out as 0.25, 1 and 4 for -2, 0 and +2 EV.
                    double gain = Math.Pow(2, expEv[fi]);
                    for (int i = 0; i < w * h; i++) for (int c = 0; c < 3; c++)
                        {
                            // The noise term is 0.02*sqrt(v) times a uniform value in [-1.7, 1.7).
                            // For v = 0.25 this gives about ±0.017.
                            double v = (float)px[i * 4 + c] * expGain * gain;
                            // shot noise proportional to sqrt(signal)
                            v += Math.Sqrt(Math.Max(v, 0) * (0.02 * 0.02)) * (rnd.NextDouble() - 0.5) * 3.4;
                            // Clamping to [0, 1] imitates sensor clipping, which is what the merge
                            // must recover from the darker frame.
                            px[i * 4 + c] = (Half)Math.Clamp(v, 0, 1);
                        }
                    // Exposure carries the linear gain, so the merge knows each frame's brightness
                    // relative to the others.
                    frames.Add(new LinearFrame
                    {
                        Width = w,
                        Height = h,
                        Rgba = px,
                        Exposure = gain,
                        FocalPx = geometry.FocalPx,
                        Source = raw,
                        Name = $"{expEv[fi]:+0;-0;0}EV",
                    });
                }
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The --deghost value is parsed case-insensitively. When it is missing or does not
                // parse, Medium is used.
                var (merged, info) = HdrMerge.MergeFrames(frames, new HdrMergeOptions { Deghost = Enum.TryParse(Arg(args, "--deghost") ?? "Medium", true, out DeghostLevel dg) ? dg : DeghostLevel.Medium }, new Progress<string>(m => Console.WriteLine($"  {m}")));
                Console.WriteLine(info);
                Console.WriteLine($"merged in {sw.Elapsed.TotalSeconds:0.0} s");
                // Compare against the known scene radiance, binned into shadows, mids and clipped highlights.
                // (Inner 80% only: the warped frames are clamped at their borders.)
                double[] err = new double[3]; int[] cnt = new int[3];
                // Only every third pixel in each direction is scored, inside the central 80% of
                // the width and height.
                for (int y = h / 10; y < h * 9 / 10; y += 3)
                    for (int x = w / 10; x < w * 9 / 10; x += 3)
                    {
                        int i = y * w + x;
                        // Truth and result use the same weighting (R + 2G + B)/4, so the colour
                        // balance cancels out of the ratio.
                        float truth = (scene[i * 3] + scene[i * 3 + 1] * 2 + scene[i * 3 + 2]) / 4f;
                        float measured = ((float)merged[i * 4] + (float)merged[i * 4 + 1] * 2 + (float)merged[i * 4 + 2]) / 4f;
                        // Very dark values (below 0.002) and values above 3.5 are left out. The
                        // rest fall into bins split at 0.05 and 0.9; the top bin holds values near
                        // or above the clip point of the 0 EV frame.
                        if (truth < 0.002 || truth > 3.5) continue;
                        int bin = truth < 0.05 ? 0 : truth < 0.9 ? 1 : 2;
                        // The error is the absolute log2 ratio, with 1e-4 added to both sides. For
                        // example, a measured 0.5 against a truth of 0.25 gives about 1.0 EV.
                        err[bin] += Math.Abs(Math.Log2((measured + 1e-4) / (truth + 1e-4)));
                        cnt[bin]++;
                    }
                // Math.Max(count, 1) keeps an empty bin from dividing by zero; such a bin prints
                // 0.000 with a count of 0.
                Console.WriteLine($"mean |log2 error|: shadows {err[0] / Math.Max(cnt[0], 1):0.000} EV ({cnt[0]}), mids {err[1] / Math.Max(cnt[1], 1):0.000} EV ({cnt[1]}), clipped highlights {err[2] / Math.Max(cnt[2], 1):0.000} EV ({cnt[2]})");
                // The merged pixels are wrapped as a non-Bayer HDR image with black 0 and white 1.
                // It carries the source camera's multipliers, matrices and metadata, so
                // MergeOutput.Save can write it like a real merge.
                var meta = new RawImage { Path = args[2] + ".aphdr", Width = w, Height = h, IsBayer = false, RgbaHalf = merged, IsHdr = true, Black = new float[4], White = 1f, CameraMultipliers = raw.CameraMultipliers, DaylightMultipliers = raw.DaylightMultipliers, RgbCam = raw.RgbCam, XyzToCam = raw.XyzToCam, Metadata = raw.Metadata };
                MergeOutput.Save(pipeline, meta, args[2] + ".aphdr", "hdr", [args[1]], info);
                // frames[1] is the noisy, clamped 0 EV frame, which is saved next to the merge for
                // comparison.
                var mid = new RawImage { Path = args[2] + "_mid.aphdr", Width = w, Height = h, IsBayer = false, RgbaHalf = frames[1].Rgba, IsHdr = true, Black = new float[4], White = 1f, CameraMultipliers = raw.CameraMultipliers, DaylightMultipliers = raw.DaylightMultipliers, RgbCam = raw.RgbCam, XyzToCam = raw.XyzToCam, Metadata = raw.Metadata };
                MergeOutput.Save(pipeline, mid, args[2] + "_mid.aphdr", "frame", [args[1]], "");
                return 0;
            }
            case "panotest":
            {
                // Three synthetic cameras rotated about the optical centre (up to 18 degrees apart), each
                // rendered through the rotation homography: the stitch must put them back together.
                var raw = RawDecoder.Decode(args[1]);
                var s = Settings(args, args[1]);
                using var gpu = new GpuContext();
                using var pipeline = new RenderPipeline(gpu);
                var (fw, fh, rgba, geometry) = pipeline.RenderLinearFrame(raw, s, true);
                var frame = new LinearFrame { Width = fw, Height = fh, Rgba = rgba, FocalPx =
                    geometry.FocalPx };

                double focal = geometry.FocalPx;
                // Each virtual sensor is 45% of the rendered width and 60% of its height, so the
                // three views overlap only partly.
                int vw = (int)(fw * 0.45), vh = (int)(fh * 0.6);
                // Yaw, pitch and roll are given per camera in the units CameraRotation takes. The
                // yaw values put the outer cameras 18 apart, and the small pitch and roll values
                // keep the stitch from solving a pure sideways shift.
                double[] yaw = [-9, 0, 9];
                double[] pitch = [1.0, -0.5, 0.8];
                double[] roll = [0.6, 0.0, -0.8];
                var virtuals = new List<LinearFrame>();
                for (int i = 0; i < yaw.Length; i++)
                {
                    // Rotate the optical axis; the virtual sensor is smaller than the original frame.
                    var rotation = GeometryModel.CameraRotation(roll[i], pitch[i], yaw[i]);
                    var newCenter = new Mat3(focal, 0, vw / 2.0, 0, focal, vh / 2.0, 0, 0, 1);
                    var oldDirections = new Mat3(focal, 0, fw / 2.0, 0, focal, fh / 2.0, 0, 0, 1);
                    // The product is K_new * R * K_old^-1, the homography of a pure rotation with
                    // the same focal length. When R is the identity it reduces to a translation by
                    // (vw/2 - fw/2, vh/2 - fh/2), which makes the view a centred crop of the
                    // frame.
                    var pp = newCenter * rotation * oldDirections.Inverse();
                    // The matrix is flattened row by row, the layout WarpFrame also receives in
                    // hdrtest.
                    double[] h9 = [pp.M00, pp.M01, pp.M02, pp.M10, pp.M11, pp.M12, pp.M20, pp.M21, pp.M22];
                    var px = MergeUtil.WarpFrame(frame, h9, vw, vh);
                    // Mild per-camera colour cast and exposure difference.
                    var cast = new double[]{ 1 + 0.15 * i, 1.0, 1 - 0.1 * i };
                    double eg = (new double[]{1.0, 0.7, 1.3})[i];
                    for (int k = 0; k < px.Length; k += 4)
                        for (int c = 0; c < 3; c++) px[k + c] = (Half)((float)px[k + c] * cast[c] * eg);
                    virtuals.Add(new LinearFrame { Width = vw, Height = vh, Rgba = px, FocalPx = focal, Name = $"virt{i}" });
                }

                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Default PanoramaOptions are used, so the stitcher chooses the projection itself.
                var (pw, ph, panorama, info, _) = Panorama.StitchFrames(virtuals, new PanoramaOptions(), new Progress<string>(m => Console.WriteLine($"  {m}")));
                Console.WriteLine(info);
                Console.WriteLine($"stitched {pw}x{ph} in {sw.Elapsed.TotalSeconds:0.0} s");
                // Unlike hdrtest, the panorama and the frames are marked LensCorrected.
                var meta = new RawImage { Path = args[2] + ".aphdr", Width = pw, Height = ph, IsBayer = false, RgbaHalf = panorama,
                    IsHdr = true, LensCorrected = true, Black = new float[4], White = 1f,
                    CameraMultipliers = raw.CameraMultipliers, DaylightMultipliers = raw.DaylightMultipliers,
                    RgbCam = raw.RgbCam, XyzToCam = raw.XyzToCam, Metadata = raw.Metadata };
                MergeOutput.Save(pipeline, meta, args[2] + ".aphdr", "pano", [args[1]], info);
                // Each virtual camera is also saved as its own frame file, named with the _f
                // suffix and its index.
                for (int i = 0; i < virtuals.Count; i++)
                {
                    var fm = new RawImage { Path = $"{args[2]}_f{i}.aphdr", Width = virtuals[i].Width, Height = virtuals[i].Height, IsBayer = false, RgbaHalf = virtuals[i].Rgba,
                        IsHdr = true, LensCorrected = true, Black = new float[4], White = 1f,
                        CameraMultipliers = raw.CameraMultipliers, DaylightMultipliers = raw.DaylightMultipliers,
                        RgbCam = raw.RgbCam, XyzToCam = raw.XyzToCam, Metadata = raw.Metadata };
                    MergeOutput.Save(pipeline, fm, $"{args[2]}_f{i}.aphdr", "frame", [args[1]], "");
                }
                return 0;
            }
            case "dust":
            {
                // Detect-only pass over a raw: print what the scan finds. Optional --fakedust N paints N
                // synthetic specks first so a real sensor-dust photo is not needed to exercise the detector.
                var raw = RawDecoder.Decode(args[1]);
                var s = Settings(args, args[1]);
                // The fourth argument is read as the sensitivity, using invariant-culture numbers,
                // with 50 as the default. When args[3] is a switch such as --fakedust, parsing
                // fails and 50 is used.
                double sens = args.Length > 3 && double.TryParse(args[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? parsed : 50;
                var fake = new List<(double X, double Y)>();
                // --fakesky overwrites every Bayer sample, so any dust painted below sits on a
                // known smooth background.
                if (Has(args, "--fakesky") && raw.Bayer != null)
                {
                    // Synthetic sky: a smooth gradient plus shot noise over the whole frame.
                    var rnd = new Random(3);
                    // Black[0] is used as the black level for all four colour-filter positions.
                    float black = raw.Black[0], range = raw.White - black;
                    for (int y = 0; y < raw.Height; y++)
                        for (int x = 0; x < raw.Width; x++)
                        {
                            // t runs from 0.25 at the top-left to just under 0.5 at the
                            // bottom-right, as a fraction of the range above black.
                            double t = 0.25 + 0.2 * y / raw.Height + 0.05 * x / raw.Width;           // gradient
                            double linear = t * range;                                                // shot noise ~ sqrt(signal)
                            // Adding three uniform values and subtracting 1.5 gives a bell-shaped
                            // value in [-1.5, 1.5). For example, with a range of 15000 and t =
                            // 0.3, linear = 4500, and n reaches about ±0.8*67*1.5*2 ≈ ±161.
                            double n = Math.Sqrt(linear) * 0.8 * (rnd.NextDouble() + rnd.NextDouble() + rnd.NextDouble() - 1.5) * 2;
                            raw.Bayer[y * raw.Width + x] = (ushort)Math.Clamp(black + linear + n, 0, 65535);
                        }
                }
                // Each synthetic speck has its centre at least 200 pixels from every edge and a
                // radius of 8 to 20. The 2r square it paints (at most 40 pixels out) therefore
                // always stays inside the frame.
                if (Arg(args, "--fakedust") is string fd && raw.Bayer != null)
                {
                    var rnd = new Random(7);
                    for (int k = 0; k < int.Parse(fd); k++)
                    {
                        double px = rnd.Next(200, raw.Width - 200), py = rnd.Next(200, raw.Height - 200), r = rnd.Next(8, 21);
                        // The darkening at the centre is between 5% and 12%.
                        double drop = 0.05 + rnd.NextDouble() * 0.07;
                        // The centres are stored in sensor pixels for matching against the
                        // normalised detections later.
                        fake.Add((px, py));
                        for (int j = (int)(py - r * 2); j <= py + r * 2; j++)
                            for (int i = (int)(px - r * 2); i <= px + r * 2; i++)
                            {
                                double d2 = ((i - px) * (i - px) + (j - py) * (j - py)) / (r * r);
                                // The darkening follows a Gaussian: the factor is 1 - drop at the
                                // centre and 1 - drop*exp(-1.5) at one radius. With drop 0.1 that
                                // is 0.9 and about 0.978.
                                double k2 = 1 - drop * Math.Exp(-d2 * 1.5);
                                int idx = j * raw.Width + i;
                                float black = raw.Black[0];
                                // Only the part above black is scaled, so the black level is
                                // unchanged and dark pixels stay dark.
                                raw.Bayer[idx] = (ushort)Math.Clamp(black + (raw.Bayer[idx] - black) * k2, 0, 65535);
                            }
                    }
                }
                var lens = new List<(double X, double Y)>();
                if (Arg(args, "--fakelens") is string fl && raw.Bayer != null)
                {
                    // Large, faint, soft-edged specks - exercises the lens-dust path without a real dusty lens.
                    var rnd = new Random(11);
                    for (int k = 0; k < int.Parse(fl); k++)
                    {
                        // Lens specks have a radius of 40 to 110 and stay 300 pixels from the
                        // edges, which is more than the 1.5*110 = 165 they can paint. They are
                        // darkened by only 1.5% to 4%.
                        double r = rnd.Next(40, 111), px = rnd.Next(300, raw.Width - 300), py = rnd.Next(300, raw.Height - 300);
                        double drop = 0.015 + rnd.NextDouble() * 0.025;
                        lens.Add((px, py));
                        for (int j = (int)(py - r * 1.5); j <= py + r * 1.5; j++)
                            for (int i = (int)(px - r * 1.5); i <= px + r * 1.5; i++)
                            {
                                double ring = Math.Sqrt((i - px) * (i - px) + (j - py) * (j - py)) / r;
                                // Inside 0.8r the full drop applies, and it falls linearly to zero
                                // at 1.2r. At ring 1.0, (1.0 - 0.8)/0.4 = 0.5, so half the drop
                                // applies.
                                double k2 = 1 - drop * (1 - Math.Clamp((ring - 0.8) / 0.4, 0, 1));
                                int idx = j * raw.Width + i;
                                float black = raw.Black[0];
                                raw.Bayer[idx] = (ushort)Math.Clamp(black + (raw.Bayer[idx] - black) * k2, 0, 65535);
                            }
                    }
                }
                using var gpu = new GpuContext();
                using var pipeline = new RenderPipeline(gpu);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // At most 60 spots are returned. --nosensor and --nolens switch off the matching
                // detector path.
                var spots = RetouchTools.DetectDust(pipeline, raw, s, sens, maxSpots: 60,
                    includeSensor: !Has(args, "--nosensor"), includeLens: !Has(args, "--nolens"));
                Console.WriteLine($"{spots.Count} spots in {sw.ElapsedMilliseconds} ms ({raw.Metadata.ApertureText} {raw.Metadata.IsoText})");
                if (fake.Count > 0)
                {
                    // A synthetic speck counts as found when any detection lies within 12 pixels
                    // of it on both axes. Detections are normalised, so they are multiplied back
                    // by the width and height first.
                    int found = fake.Count(f => spots.Any(sp => Math.Abs(sp.X * raw.Width - f.X) < 12 && Math.Abs(sp.Y * raw.Height - f.Y) < 12));
                    Console.WriteLine($"  synthetic dust found: {found}/{fake.Count}, other detections: {spots.Count - found}");
                    if (Has(args, "--diag")) foreach (var f in fake.Take(6)) Console.WriteLine("   " + RetouchTools.Diagnose(pipeline, raw, s, f.X, f.Y));
                    // OrderByDescending on a bool is stable and puts matched detections first. The
                    // panel rows below then show them ahead of the others.
                    spots = spots.OrderByDescending(sp => fake.Any(f => Math.Abs(sp.X * raw.Width - f.X) < 12 && Math.Abs(sp.Y * raw.Height - f.Y) < 12)).ToList();
                }
                if (lens.Count > 0)
                {
                    // Lens specks are matched with a wider tolerance of 60 pixels, and only
                    // against detections flagged as Lens.
                    int found = lens.Count(f => spots.Any(sp => sp.Lens && Math.Abs(sp.X * raw.Width - f.X) < 60 && Math.Abs(sp.Y * raw.Height - f.Y) < 60));
                    Console.WriteLine($"  synthetic lens dust found: {found}/{lens.Count}, lens detections: {spots.Count(sp => sp.Lens)}");
                    if (Has(args, "--diag")) foreach (var f in lens) Console.WriteLine("   lens " + RetouchTools.DiagnoseLens(pipeline, raw, s, f.X, f.Y)
                        + (spots.Any(sp => sp.Lens && Math.Abs(sp.X * raw.Width - f.X) < 60 && Math.Abs(sp.Y * raw.Height - f.Y) < 60) ? "  FOUND" : ""));
                }
                Console.WriteLine($"  sensor spots {spots.Count(sp => !sp.Lens)}, lens spots {spots.Count(sp => sp.Lens)}");
                foreach (var sp in spots.Take(12))
                    Console.WriteLine($"  {(sp.Lens ? "lens  " : "sensor")} at {sp.X * raw.Width:0},{sp.Y * raw.Height:0} r={sp.Radius * raw.Width:0.0}px  src {sp.SourceX * raw.Width:0},{sp.SourceY * raw.Height:0}");
                // --manual takes x, y and radius in sensor pixels. They are converted to the
                // normalised form the detections use, with the radius normalised by the width. The
                // list of detected spots is passed to FindSource as well.
                if (Arg(args, "--manual") is string man)
                {
                    var mv = man.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    var manual = new RetouchSpot { X = mv[0] / raw.Width, Y = mv[1] / raw.Height, Radius = mv[2] / raw.Width };
                    RetouchTools.FindSource(pipeline, raw, s, manual, spots);
                    // The manual spot is inserted at index 0, so it is always the first panel row.
                    spots.Insert(0, manual);
                    Console.WriteLine($"  manual spot source {manual.SourceX * raw.Width:0},{manual.SourceY * raw.Height:0}");
                }

                // The settings are cloned, so the "before" render uses the untouched settings
                // while the "after" render also applies every spot.
                var fixedSettings = s.Clone();
                fixedSettings.Retouch.Spots = spots;
                var before = pipeline.RenderExport(raw, s, new ExportRenderOptions { EightBit = true });
                var after = pipeline.RenderExport(raw, fixedSettings, new ExportRenderOptions { EightBit = true });
                // The geometry with the crop applied maps sensor positions into the rendered image
                // through MapSToT.
                var g = pipeline.CreateGeometry(raw, s, applyCrop: true);
                int show = Math.Min(spots.Count, 8); // panel rows; the count line above reports all of them
                // Each row holds two 160-pixel crops with a 4-pixel gap between them, and rows are
                // 162 pixels apart. With no spots, one blank row keeps the panel height above
                // zero.
                int crop = 160, panelW = crop * 2 + 4, panelH = (crop + 2) * Math.Max(show, 1);
                var rgba = new byte[panelW * panelH * 4];
                for (int i = 0; i < show; i++)
                {
                    var (dx, dy) = g.MapSToT(spots[i].X * raw.Width, spots[i].Y * raw.Height);
                    // The sampled window is at least 160 pixels, or six times the spot radius in
                    // pixels. For a 40-pixel radius, rr = 240 and step = 1.5, so the crop is a
                    // reduced view. Small spots give step 1, which is 1:1.
                    double rr = Math.Max(crop, 6 * spots[i].Radius * raw.Width);
                    double step = rr / crop;
                    // Optional contrast stretch around the mean so faint differences are visible
                    bool stretch = Has(args, "--stretch");
                    double mean = 0;
                    // The mean is taken over the green channel of the "before" window, and the
                    // same mean is used for both halves.
                    if (stretch) { for (int y = 0; y < crop; y++) for (int x = 0; x < crop; x++)
                        {
                            int ix = Math.Clamp((int)(dx - rr / 2 + x * step), 0, before.Width - 1), iy = Math.Clamp((int)(dy - rr / 2 + y * step), 0, before.Height - 1);
                            mean += before.Rgba8[(iy * before.Width + ix) * 4 + 1];
                        } mean /= crop * crop; }
                    // The stretch multiplies deviations from the mean by 6 around 128. For
                    // example, with a mean of 120, v = 125 becomes 158.
                    byte Stretch(byte v) => stretch ? (byte)Math.Clamp(128 + (v - mean) * 6, 0, 255) : v;
                    for (int y = 0; y < crop; y++) for (int x = 0; x < crop; x++)
                        {
                            // Nearest-neighbour sampling.
                            int ix = Math.Clamp((int)(dx - rr / 2 + x * step), 0, before.Width - 1), iy = Math.Clamp((int)(dy - rr / 2 + y * step), 0, before.Height - 1);
                            for (int c = 0; c < 4; c++)
                            {
                                // The left half takes the "before" pixel and the right half,
                                // shifted by crop + 4, takes the "after" pixel at the same sample
                                // position. Alpha is forced to 255.
                                rgba[((i * (crop + 2) + y) * panelW + x) * 4 + c] = c == 3 ? (byte)255 : Stretch(before.Rgba8[(iy * before.Width + ix) * 4 + c]);
                                rgba[((i * (crop + 2) + y) * panelW + x + crop + 4) * 4 + c] = c == 3 ? (byte)255 : Stretch(after.Rgba8[(iy * after.Width + ix) * 4 + c]);
                            }
                        }
                }
                // The panel is written with default export settings apart from quality 95, to the
                // name ending _crops.jpg.
                ImageExporter.Write(new RenderedImage { Width = panelW, Height = panelH, Rgba8 = rgba }, raw.Metadata, new ExportSettings { Quality = 95 }, args[2] + "_crops.jpg");
                return 0;
            }
            case "upright" or "perspective":
            {
                // Every auto-perspective mode, each written as a JPEG numbered and named by its mode.
                var raw = RawDecoder.Decode(args[1]);
                var s = Settings(args, args[1]);
                using var gpu = new GpuContext();
                using var pipeline = new RenderPipeline(gpu);
                // Out renders the cropped result scaled so its longer side is 1200 pixels. For
                // example, a 6000x4000 crop gives f = 0.2 and an output of 1200x800.
                static void Out(RenderPipeline pipeline, RawImage raw, EditSettings st, string file)
                {
                    var (_, _, w, h) = pipeline.CreateGeometry(raw, st, applyCrop: true).CropPixels;
                    const int want = 1200;
                    double f = want / Math.Max(w, h);
                    ImageExporter.Write(pipeline.RenderExport(raw, st, new ExportRenderOptions {
                        Width = (int)(w * f), Height = (int)(h * f), EightBit = true }),
                        raw.Metadata, new ExportSettings(), file);
                }
                Out(pipeline, raw, s, args[2] + "_0orig.jpg");
                // Only the angle returned by AutoStraighten is printed; it is not applied to the
                // files written below.
                Console.WriteLine($"histogram straighten: {AutoAdjust.AutoStraighten(pipeline, raw, s):0.00}°");
                foreach (var mode in Enum.GetValues<UprightMode>())
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Each mode is solved from the same unmodified settings s. A null result
                    // prints "no lines" and no file is written for that mode.
                    var solved = Upright.Solve(pipeline, raw, s, mode);
                    Console.WriteLine($"{mode,-9} {sw.ElapsedMilliseconds,5} ms  {solved?.Info ?? "no lines"}  aspect {solved?.Aspect}");
                    if (solved != null)
                    {
                        // Solved modes are applied to a clone, so one mode's correction never
                        // carries into the next.
                        var t = s.Clone();
                        Upright.Apply(t.Geometry, solved);
                        // The file number is the enum value plus one, which keeps 0 for the
                        // unchanged original. For example, the mode with value 0 writes _1
                        // followed by its name.
                        Out(pipeline, raw, t, $"{args[2]}_{(int)mode + 1}{mode}.jpg");
                    }
                }
                return 0;
            }
            case "bench":
            {
                var raw = RawDecoder.Decode(args[1]);
                var s = Settings(args, args[1]);
                using var gpu = new GpuContext();
                using var pipeline = new RenderPipeline(gpu);
                var geom = pipeline.CreateGeometry(raw, s, applyCrop: true);
                // The fit view keeps the aspect ratio at 1600 pixels wide; for example, a
                // 6000x4000 geometry gives 1600x1066. The crop view is a 1600x900 window centred
                // on the image at 1:1.
                int ow = 1600, oh = (int)(1600.0 * geom.Height / geom.Width);
                var fit = new PreviewView { X = 0, Y = 0, Width = geom.Width, Height = geom.Height, OutputWidth = ow, OutputHeight = oh };
                var crop = new PreviewView { X = geom.Width / 2.0 - 800, Y = geom.Height / 2.0 - 450, Width = 1600, Height = 900, OutputWidth = 1600, OutputHeight = 900 };
                pipeline.RenderPreview(raw, s, fit); // warm up
                // The second untimed render fills the same state for the 1:1 view that the first
                // did for the fit view.
                pipeline.RenderPreview(raw, s, crop);
                int k = 0;
                // The average is total elapsed time over n runs, including the mutate calls. min
                // is the fastest single render.
                void Time(string label, Func<EditSettings> mutate, PreviewView v, int n = 10)
                {
                    // Wall clock per iteration; --profile adds the pipeline's own breakdown.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    double min = double.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        double t0 = sw.Elapsed.TotalMilliseconds;
                        pipeline.RenderPreview(raw, mutate(), v);
                        min = Math.Min(min, sw.Elapsed.TotalMilliseconds - t0);
                    }
                    Console.WriteLine($"{label,-44} avg {sw.Elapsed.TotalMilliseconds / n,7:0.0} ms   min {min,7:0.0} ms");
                    if (Has(args, "--profile"))
                    {
                        // Profile is a static switch. It is turned on for one extra render and
                        // turned off again, so the timed loop runs without it.
                        RenderPipeline.Profile = true;
                        pipeline.RenderPreview(raw, mutate(), v);
                        Console.WriteLine("      " + pipeline.LastProfile);
                        RenderPipeline.Profile = false;
                    }
                }
                // All five mutators share k, and k++ % 5 cycles through five values, so each
                // iteration changes the settings. Exposure steps through 0 to 0.4, the temperature
                // through 4000 to 5200 K in 300 K steps, and the NLM luma strength through 20 to
                // 40.
                EditSettings A() { var t = s.Clone(); t.Tone.Exposure = k++ % 5 * 0.1; return t; }
                EditSettings B() { var t = s.Clone(); t.WhiteBalance.Mode = WhiteBalanceMode.Custom; t.WhiteBalance.Temperature = 4000 + k++ % 5 * 300; return t; }
                EditSettings C() { var t = s.Clone(); t.Tone.Exposure = k++ % 5 * 0.1; return t; }
                EditSettings D() { var t = s.Clone(); t.WhiteBalance.Mode = WhiteBalanceMode.Custom; t.WhiteBalance.Temperature = 4000 + k++ % 5 * 300; return t; }
                EditSettings E() { var t = s.Clone(); t.Detail.NoiseMethod = NoiseReductionMethod.NonLocalMeans; t.Detail.LumaStrength = 20 + k++ % 5 * 5; return t; }
                Time("fit: tone change (cached source)", A, fit);
                Time("fit: WB change (source recompute, L1)", B, fit);
                Time("1:1: tone change", C, crop);
                Time("1:1: WB change (full res RCD + NR)", D, crop);
                Time("1:1: NLM luma NR change", E, crop, 5);
                var swx = System.Diagnostics.Stopwatch.StartNew();
                // The default ExportRenderOptions sets no size, and the rendered image is
                // discarded; only the time is reported.
                _ = pipeline.RenderExport(raw, s, new ExportRenderOptions());
                Console.WriteLine($"export full res: {swx.ElapsedMilliseconds} ms");
                return 0;
            }
            case "thumbs":
            {
                // args[1] is the output folder. Each later argument is a raw whose embedded
                // preview is written only when that preview is a JPEG; other files are skipped
                // silently.
                Directory.CreateDirectory(args[1]);
                foreach (string f in args.Skip(2))
                {
                    var p = RawDecoder.ExtractPreview(f);
                    if (p != null && p.IsJpeg)
                        File.WriteAllBytes(Path.Combine(args[1], Path.GetFileNameWithoutExtension(f) + ".jpg"), p.Data);
                }
                return 0;
            }
            case "scan":
            {
                // Reads only headers. Prints bracket/stitch candidates among shots taken within 4 s of each
                // other: a clear EV spread (HDR) or the same focal length with near-zero spread (pano).
                var files = Directory.EnumerateFiles(args[1], "*.*", SearchOption.AllDirectories)
                    .Where(RawDecoder.IsRawFile).OrderBy(f => f).ToList();
                var metas = new List<(string Path, RawMetadata M)>();
                foreach (string f in files)
                {
                    // Files whose metadata cannot be read are dropped without a message.
                    try { metas.Add((f, RawDecoder.ReadMetadata(f))); } catch { }
                }
                // Files without a timestamp are left out, and the rest are ordered by capture time
                // for grouping.
                metas = metas.Where(x => x.M.Timestamp != null).OrderBy(x => x.M.Timestamp).ToList();
                var group = new List<(string Path, RawMetadata M)>();
                void Flush()
                {
                    if (group.Count < 2) { group.Clear(); return; }
                    // Each value is log2(shutter * ISO / aperture²), with ISO floored at 1 and
                    // aperture² floored at 0.1. For example, 1/100 s at ISO 100 and f/4 gives
                    // log2(1/16) = -4, and 1/25 s gives -2, a spread of 2.
                    var evs = group.Select(g => Math.Log2(g.M.Shutter * Math.Max(g.M.Iso, 1) / Math.Max(g.M.Aperture * g.M.Aperture, 0.1))).ToList();
                    double spread = evs.Max() - evs.Min();
                    bool sameFocal = group.All(g => Math.Abs(g.M.FocalLength - group[0].M.FocalLength) < 0.5);
                    // HDR is tagged first, for a spread of at least 0.9 EV in at most 9 files.
                    // Otherwise PANO needs at least 3 files, focal lengths within 0.5 of the
                    // first, and a spread below 0.4. Two files with a small spread get no tag.
                    string tag = spread >= 0.9 && group.Count <= 9 ? "HDR?" : sameFocal && spread < 0.4 && group.Count >= 3 ? "PANO?" : "";
                    if (tag != "")
                        Console.WriteLine($"{tag} {group.Count} files, EV spread {spread:0.0}, {group[0].M.FocalText}: {string.Join(" ", group.Select(g => Path.GetFileName(g.Path)))}  [{Path.GetDirectoryName(group[0].Path)}]");
                    group.Clear();
                }
                foreach (var m in metas)
                {
                    // The 4-second gap is measured from the last file in the group, so a long
                    // chain of shots, each taken soon after the previous one, forms one group.
                    if (group.Count > 0 && (m.M.Timestamp!.Value - group[^1].M.Timestamp!.Value).TotalSeconds > 4) Flush();
                    group.Add(m);
                }
                // The last group is never followed by a gap, so it is flushed here.
                Flush();
                return 0;
            }
            case "info":
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var raw = RawDecoder.Decode(args[1]);
                var m = raw.Metadata;
                Console.WriteLine($"{m.CameraName} | {m.Lens} | {m.IsoText} {m.ShutterText} {m.ApertureText} {m.FocalText} | {raw.Width}x{raw.Height} flip {raw.Flip} decode {sw.ElapsedMilliseconds} ms");
                Console.WriteLine($"black {string.Join(",", raw.Black)} white {raw.White} camMul {raw.CameraMultipliers} daylight {raw.DaylightMultipliers}");
                if (raw.HasColorMatrix)
                {
                    // The as-shot temperature and tint are only computed when the raw has a colour
                    // matrix.
                    var (k, tint) = ColorMath.CctFromMultipliers(raw.XyzToCam, raw.CameraMultipliers);
                    Console.WriteLine($"as shot: {k:0} K tint {tint:0.0}");
                }
                var db = LensDatabase.Default;
                Console.WriteLine($"lensfun: {db.Lenses.Count} lenses, {db.Cameras.Count} cameras; camera match: {db.FindCamera(m.Make, m.Model)?.Model ?? "-"} crop {db.FindCamera(m.Make, m.Model)?.CropFactor}");
                // At most five lens candidates are printed, each with its match score.
                foreach (var (lens, score) in db.FindLenses(m.Lens, m.LensMake, m.Make, m.Model, m.LensMinFocal, m.LensMaxFocal, 0, 0).Take(5))
                    Console.WriteLine($"   {score,5:0.0}  {lens.DisplayName}");
                Console.WriteLine("auto: " + (db.AutoDetect(m.Lens, m.LensMake, m.Make, m.Model, m.LensMinFocal, m.LensMaxFocal, 0, 0)?.DisplayName ?? "(ambiguous)"));
                return 0;
            }
            case "render":
                // render needs both an input and an output path; with only two arguments, usage is
                // printed.
                if (args.Length < 3) return Usage();
                {
                    // Same --settings/--cs switches and same renderer as the export path.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var raw = RawDecoder.Decode(args[1]);
                    Console.WriteLine($"decode: {sw.ElapsedMilliseconds} ms ({raw.Width}x{raw.Height})");
                    var s = Settings(args, args[1]);
                    bool hdr = Has(args, "--hdr");
                    // --hdr: Ultra HDR JPEG, or HEIC with a gain map for a .heic output.
                    bool heic = hdr && args[2].EndsWith(".heic", StringComparison.OrdinalIgnoreCase);
                    var ex = new ExportSettings
                    {
                        Format = heic ? ExportFormat.HeicGainMap : hdr ? ExportFormat.JpegUltraHdr : Path.GetExtension(args[2]).ToLowerInvariant() switch
                        {
                            ".tif" or ".tiff" => ExportFormat.Tiff,
                            ".png" => ExportFormat.Png,
                            ".webp" => ExportFormat.WebP,
                            ".avif" => ExportFormat.Avif,
                            ".jxl" => ExportFormat.Jxl,
                            ".heic" => ExportFormat.Heic,
                            _ => ExportFormat.Jpeg,
                        },
                        BitDepth = Has(args, "--16") ? 16 : 8,
                        ColorSpace = Cs(Arg(args, "--cs")),
                        Resize = Arg(args, "--long") != null ? ResizeMode.LongEdge : ResizeMode.None,
                        ResizeValue = int.Parse(Arg(args, "--long") ?? "2048"),
                        HdrHeadroom = 2.0,
                    };
                    using var gpu = new GpuContext();
                    Console.WriteLine("GPU: " + gpu.AdapterName);
                    using var pipeline = new RenderPipeline(gpu);
                    sw.Restart();
                    var geom = pipeline.CreateGeometry(raw, s, applyCrop: true);
                    Console.WriteLine($"lens: {geom.Lens?.DisplayName ?? "-"}  fill {geom.FillScale:0.000}");
                    var (_, _, cw, ch) = geom.CropPixels;
                    var (ow, oh) = ex.ComputeSize((int)cw, (int)ch);
                    // The pipeline is asked for 8-bit output only at bit depth 8 and for the
                    // formats listed. TIFF, PNG, AVIF and JXL get the full-depth buffer even at
                    // bit depth 8.
                    var img = pipeline.RenderExport(raw, s, new ExportRenderOptions { ColorSpace = ex.ColorSpace, Width = ow, Height = oh, HdrHeadroom = hdr ? ex.HdrHeadroom : 0, EightBit = ex.BitDepth == 8 && ex.Format is ExportFormat.Jpeg or ExportFormat.JpegUltraHdr or ExportFormat.HeicGainMap or ExportFormat.WebP or ExportFormat.Heic });
                    Console.WriteLine($"render (incl. shader compile on first run): {sw.ElapsedMilliseconds} ms -> {img.Width}x{img.Height}");
                    sw.Restart();
                    // The second render repeats the first with the same options, to time it
                    // without first-run setup. Its result replaces img and is the one written.
                    img = pipeline.RenderExport(raw, s, new ExportRenderOptions { ColorSpace = ex.ColorSpace, Width = ow, Height = oh, HdrHeadroom = hdr ? ex.HdrHeadroom : 0, EightBit = ex.BitDepth == 8 && ex.Format is ExportFormat.Jpeg or ExportFormat.JpegUltraHdr or ExportFormat.HeicGainMap or ExportFormat.WebP or ExportFormat.Heic });
                    Console.WriteLine($"render (warm): {sw.ElapsedMilliseconds} ms");
                    sw.Restart();
                    ImageExporter.Write(img, raw.Metadata, ex, args[2]);
                    Console.WriteLine($"encode+write: {sw.ElapsedMilliseconds} ms -> {args[2]}");
                    return 0;
                }
            case "batch":
            {
                string? outDir = Arg(args, "--out");
                var files = new List<string>();
                for (int i = 1; i < args.Length; i++)
                {
                    // A switch and the argument after it are both skipped, except for the
                    // valueless switches --hdr, --log and --wic.
                    if (args[i].StartsWith("--")) { if (args[i] is not ("--hdr" or "--log" or "--wic")) i++; continue; }
                    // Folders are not searched recursively and are filtered to raw files sorted by
                    // name. Explicitly named files are added whatever their extension, and paths
                    // that do not exist are ignored.
                    if (Directory.Exists(args[i]))
                        files.AddRange(Directory.EnumerateFiles(args[i]).Where(RawDecoder.IsRawFile).OrderBy(f => f));
                    else if (File.Exists(args[i])) files.Add(args[i]);
                }
                string? limit = Arg(args, "--limit");
                if (limit != null) files = files.Take(int.Parse(limit)).ToList();
                string? presetName = Arg(args, "--preset");
                // The first built-in preset whose name contains the text, ignoring case, is
                // cloned, so the built-in stays unchanged. No match or no --preset gives default
                // settings.
                var export = (presetName != null ? ExportSettings.BuiltInPresets.FirstOrDefault(p => p.Name.Contains(presetName, StringComparison.OrdinalIgnoreCase))?.Clone() : null) ?? new ExportSettings();
                if (Has(args, "--hdr")) export.Format = ExportFormat.JpegUltraHdr;
                export.OutputFolder = outDir;
                // Settings are built per file, so each file uses its own sidecar unless --settings
                // overrides all of them.
                var jobs = files.Select(f => new BatchJob(f, Settings(args, f))).ToList();
                Console.WriteLine($"Batch: {jobs.Count} files -> {outDir ?? "(Export folder next to source)"} [{export.Name}]");
                var processor = new BatchProcessor();
                // Log is static, so BatchProcessor's log output goes to the console for the rest
                // of the run.
                if (Has(args, "--log")) BatchProcessor.Log = m => Console.WriteLine("  " + m);
                var result = await processor.RunAsync(jobs, export, new Progress<BatchProgress>(p =>
                {
                    if (p.LastError != null) Console.WriteLine("  error: " + p.LastError);
                    // The carriage return redraws the progress on one console line. Errors are
                    // printed on their own lines before it.
                    Console.Write($"\r  {p.Completed}/{p.Total} done, {p.Failed} failed, {p.FilesPerSecond:0.00} files/s   ");
                }));
                Console.WriteLine($"\nFinished: {result.Completed} ok, {result.Failed} failed in {result.Elapsed.TotalSeconds:0.0} s ({result.FilesPerSecond:0.00} files/s)");
                return result.Failed > 0 ? 2 : 0;
            }
            default:
                return Usage();
        }
    }

    private static int Usage()
    {
        Console.WriteLine("Usage:");
        Console.WriteLine("  render <raw> <output> [--settings file.json] [--hdr] [--long N] [--cs srgb|p3|adobe|prophoto|rec2020] [--film id] [--nr wavelet|nlm|bilateral] [--demosaic rcd|bilinear]");
        Console.WriteLine("         (--hdr with a .jpg output = Ultra HDR JPEG, with a .heic output = HEIC with ISO 21496-1 gain map)");
        Console.WriteLine("  bench <raw>");
        Console.WriteLine("  batch <folder|files...> --out <dir> [--preset name] [--hdr]");
        Console.WriteLine("  info <raw>");
        Console.WriteLine("  formats");
        Console.WriteLine("  license                (licence, third-party notices, source code)");
        Console.WriteLine("  hdr <files...> [--out f.aphdr] [--deghost off|low|medium|high] [--noalign]");
        Console.WriteLine("  pano <files...> [--out f.aphdr] [--proj auto|spherical|cylindrical|planar]");
        Console.WriteLine("  perspective <raw> <outprefix>      (auto perspective: every mode as JPEG)");
        Console.WriteLine("  dust <raw> <outprefix> [sensitivity]");
        Console.WriteLine("  hdrtest <raw> <outprefix>");
        Console.WriteLine("  panotest <raw> <outprefix>");
        Console.WriteLine("  heicq <raw> [--long N] [--q 50,60,70] [--preset fast,medium] [--save dir [--crop x,y,size]]");
        Console.WriteLine("         (HEIC size / time / PSNR against JPEG; --q is libheif's own quality scale)");
        Console.WriteLine("  heiccheck <file.heic> <reference image>");
        Console.WriteLine("HEIC switches (any command): --wic (Windows encoder instead of libheif), --tile N (grid tile size, 0 = one");
        Console.WriteLine("  image), --matrix 6 (BT.601 instead of BT.709)");
        Console.WriteLine("SYDEVEL Converter is free software under the GNU GPL version 3 or later, WITHOUT ANY WARRANTY");
        Console.WriteLine("(see \"sydevel license\").");
        return 1;
    }

    /// <summary>
    /// Names are matched case-sensitively, and null or any unlisted name gives sRGB.
    /// </summary>
    private static OutputColorSpace Cs(string? cs) => cs switch
    {
        "p3" => OutputColorSpace.DisplayP3,
        "adobe" => OutputColorSpace.AdobeRgb,
        "prophoto" => OutputColorSpace.ProPhotoRgb,
        "rec2020" => OutputColorSpace.Rec2020,
        _ => OutputColorSpace.SRgb,
    };

    /// <summary>
    /// Only the first occurrence counts, and the value is simply the next argument, even if that is
    /// another switch. A switch in last position returns null.
    /// </summary>
    private static string? Arg(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    private static bool Has(string[] args, string name) => args.Contains(name);

    private static EditSettings Settings(string[] args, string raw)
    {
        string? path = Arg(args, "--settings");
        // Settings come from the --settings JSON file, or else the raw's sidecar, or else
        // defaults. The switch overrides below are applied on top of whichever was loaded.
        var s = path != null ? EditSettings.FromJson(File.ReadAllText(path)) : new SidecarStore().Load(raw)?.Settings ?? new EditSettings();
        if (Arg(args, "--film") is string film) s.Film.PresetId = film;
        if (Arg(args, "--nr") is string nr)
        {
            // Any --nr value not listed falls back to Wavelet, and any --nr also sets the luma
            // strength to 40.
            s.Detail.NoiseMethod = nr switch { "nlm" => NoiseReductionMethod.NonLocalMeans, "bilateral" => NoiseReductionMethod.Bilateral, "off" => NoiseReductionMethod.Off, _ => NoiseReductionMethod.Wavelet };
            s.Detail.LumaStrength = 40;
        }
        // Any --demosaic value other than "bilinear" selects RCD.
        if (Arg(args, "--demosaic") is string demo) s.Raw.Demosaic = demo == "bilinear" ? DemosaicMethod.Bilinear : DemosaicMethod.Rcd;
        if (Arg(args, "--exposure") is string ev) s.Tone.Exposure = double.Parse(ev, System.Globalization.CultureInfo.InvariantCulture);
        return s;
    }

    private static void MergeCli(string[] args, string cmd)
    {
        // The inputs are the arguments after the command, up to the first switch. All of them are
        // decoded before merging, and the edit settings come from the first file.
        var files = args.Skip(1).TakeWhile(a => !a.StartsWith("--")).ToList();
        var raws = files.Select(f => RawDecoder.Decode(f)).ToList();
        var s = Settings(args, files[0]);
        using var gpu = new GpuContext();
        using var pipeline = new RenderPipeline(gpu);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Each progress message is prefixed with the seconds elapsed since the merge began.
        var progress = new Progress<string>(m => Console.WriteLine($"  [{sw.Elapsed.TotalSeconds,5:0.0}s] {m}"));
        RawImage merged;
        string info;
        if (cmd == "hdr")
        {
            var options = new HdrMergeOptions { AutoAlign = !Has(args, "--noalign"), Deghost = Enum.TryParse(Arg(args, "--deghost") ?? "Medium", true, out DeghostLevel dg) ? dg : DeghostLevel.Medium };
            (merged, info) = HdrMerge.Merge(pipeline, raws, s, options, progress);
        }
        else
        {
            var options = new PanoramaOptions { Projection = Enum.TryParse(Arg(args, "--proj") ?? "Auto", true, out PanoProjection pr) ? pr : PanoProjection.Auto };
            (merged, info) = Panorama.Stitch(pipeline, raws, s, options, progress);
        }
        // Without --out, MergeOutput.SuggestPath builds the target from the first input and an HDR
        // or Pano label.
        string target = Arg(args, "--out") ?? MergeOutput.SuggestPath(files[0], cmd == "hdr" ? "HDR" : "Pano");
        var saved = MergeOutput.Save(pipeline, merged, target, cmd, files, info);
        Console.WriteLine(info);
        // The size is read from disk after Save, in megabytes.
        Console.WriteLine($"saved {target} ({saved.Width}x{saved.Height}) in {sw.Elapsed.TotalSeconds:0.0} s, {new FileInfo(target).Length / 1048576.0:0.0} MB");
    }

    /// <summary>
    /// OnLoad decodes the whole file at once, and the first frame is converted to Rgb24. Pixels can
    /// then copy it as packed 3-byte pixels.
    /// </summary>
    private static BitmapSource Load(string f) => new FormatConvertedBitmap(BitmapDecoder.Create(
        new Uri(Path.GetFullPath(f)), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Rgb24, null, 0);

    /// <summary>
    /// The stride is width*3, matching the Rgb24 format Load produces, so the buffer has no row
    /// padding.
    /// </summary>
    private static byte[] Pixels(BitmapSource b)
    {
        var px = new byte[b.PixelWidth * b.PixelHeight * 3];
        b.CopyPixels(px, b.PixelWidth * 3, 0);
        return px;
    }

    private static double MeanDiff(byte[] a, int w, int h, BitmapSource refBmp, byte[] refPx)
    {
        // A size mismatch returns NaN without printing the bias bracket.
        if (w != refBmp.PixelWidth || h != refBmp.PixelHeight) return double.NaN;
        double sum = 0;
        var bias = new double[3];
        // The absolute difference is averaged over every channel byte. The signed differences are
        // summed per channel, and bias[c]*3/a.Length gives the average per pixel. For example, if
        // every red value is 2 higher, the bracket shows R +2.00.
        for (int k = 0; k < a.Length; k++)
        {
            sum += Math.Abs(a[k] - refPx[k]);
            bias[k % 3] += a[k] - refPx[k];
        }
        Console.Write($"[bias R {bias[0] * 3 / a.Length:+0.00;-0.00} G {bias[1] * 3 / a.Length:+0.00;-0.00} B {bias[2] * 3 / a.Length:+0.00;-0.00}] ");
        return sum / a.Length;
    }

    private static double Psnr(byte[] file, int w, int h, byte[] src)
    {
        // The file is decoded with ImageMagick, and the same two-byte reduction as in heiccheck is
        // applied for deeper sources.
        using var im = new MagickImage(file);
        byte[] dec = im.GetPixels().ToByteArray(PixelMapping.RGB)!;
        if (im.Depth > 8)
        {
            var e = new byte[dec.Length / 2];
            for (int k = 0; k < e.Length; k++) e[k] = dec[k * 2 + 1];
            dec = e;
        }
        // The size is compared after decoding, and a different size returns NaN instead of a
        // score.
        if (im.Width != w || im.Height != h) return double.NaN;
        double sse = 0;
        for (int k = 0; k < dec.Length; k++) { double d = dec[k] - src[k]; sse += d * d; }
        // PSNR is 10*log10(255²/MSE), where MSE is the mean squared error per channel byte. For
        // example, MSE 6.5 gives about 40 dB, and identical pixels give MSE 0 and an infinite
        // result.
        return 10 * Math.Log10(255.0 * 255.0 / (sse / dec.Length));
    }
}
