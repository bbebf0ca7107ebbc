/*
 * Runs the built sydevel console program as a child process on synthetic raw files and checks exit
 * codes, printed text and the images it writes. A class fixture writes the raws once into a temp
 * folder that every test in the class shares; Run and Ok start the program with that folder as
 * working directory, so bare output names land beside the raws, and Info reads results back
 * through Magick.NET. Some tests depend on order within themselves, such as heicq saving
 * q60_fast.heic before heiccheck reads it.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ImageMagick;

namespace SydeVel.Tests;

/// <summary>Raws for the console tests: a textured scene, a bracket of it and three rotated views.</summary>
public sealed class ConsoleRaws
{
    /// <summary>
    /// The folder is never deleted, so outputs of earlier commands stay available to later ones.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("sydevel-cli").FullName;
    public string Photo => Path.Combine(Dir, "photo.dng");

    public ConsoleRaws()
    {
        // A fixed seed gives the same 500 discs on every run, so printed results are repeatable.
        var rnd = new Random(4);
        // Each disc has a centre in view angles (x in -0.7..0.7, y in -0.4..0.4 radians), a radius
        // of 0.01..0.04 and a tone c in 0..1.
        var discs = Enumerable.Range(0, 500).Select(_ => (x: rnd.NextDouble() * 1.4 - 0.7, y: rnd.NextDouble() * 0.8 - 0.4,
            r: 0.01 + rnd.NextDouble() * 0.03, c: rnd.NextDouble())).ToArray();
        // Scene over view angles, seen by a 50 mm lens on a 36 mm wide sensor.
        Func<int, int, (double, double, double)> View(int w, int h, double yaw, double ev) => (x, y) =>
        {
            // f is the focal length in pixels (960 * 50 / 36 ≈ 1333 for the main photo); a is the
            // horizontal angle plus yaw and b the vertical angle, so changing yaw pans across the
            // same disc scene.
            double f = w * 50 / 36.0, dx = x - w / 2.0, a = yaw + Math.Atan2(dx, f), b = Math.Atan2(y - h / 2.0, Math.Sqrt(dx * dx + f * f));
            // Background tone is 0.2 ± 0.05; a pixel inside several discs takes the tone of the
            // last one.
            double v = 0.2 + 0.05 * Math.Sin(a * 9);
            foreach (var d in discs) if ((a - d.x) * (a - d.x) + (b - d.y) * (b - d.y) < d.r * d.r) v = 0.05 + 0.6 * d.c;
            // The pole is placed in pixel space, not by angle: a band about 6 pixels wide at x ≈
            // 0.6w + 0.08y, the same in every view.
            if (Math.Abs(x - w * 0.6 - y * 0.08) < 3) v = 0.8;    // a tilted straight pole
            // ev scales all channels by 2^ev; red at half and blue at 0.6 of green give the scene
            // a colour cast.
            double k = Math.Pow(2, ev);
            return (v * k * 0.5, v * k, v * k * 0.6);
        };
        // The main photo is 960x640, level and at ev 0; its lens model is what the info and render
        // tests expect to see matched.
        SyntheticDng.Write(Photo, 960, 640, View(960, 640, 0, 0), new DngOptions { LensModel = "EF24-105mm f/4L IS USM", Taken = new(2024, 5, 2, 9, 0, 0) });
        for (int i = 0; i < 3; i++)
        {
            // Brackets run at ev -2, 0 and +2 (the spread of 4.0 scan reports) with exposure times
            // 1/500, 1/125 and 1/32 to match, and a yaw step of 0.002 rad, about 1.3 pixels at f ≈
            // 667.
            SyntheticDng.Write(Path.Combine(Dir, $"brk{i}.dng"), 480, 320, View(480, 320, 0.002 * (i - 1), 2 * (i - 1)),
                new DngOptions { ExposureTime = Math.Pow(2, 2 * (i - 1)) / 125, Taken = new(2024, 5, 1, 12, 0, i) });
            // Panorama frames turn by 0.25 rad; a 480-pixel frame at f ≈ 667 spans about 0.70 rad,
            // so neighbours overlap by roughly 64%.
            SyntheticDng.Write(Path.Combine(Dir, $"pano{i}.dng"), 480, 320, View(480, 320, 0.25 * (i - 1), 0),
                new DngOptions { Taken = new(2024, 5, 1, 13, 0, i) });
        }
    }
}

/// <summary>
/// xUnit builds one ConsoleRaws for the whole class and hands it to each test through the primary
/// constructor.
/// </summary>
public class ConsoleTests(ConsoleRaws raws) : IClassFixture<ConsoleRaws>
{
    private string D(string name) => Path.Combine(raws.Dir, name);

    /// <summary>Runs the built <c>sydevel</c> as a user would: exit code and what it printed.</summary>
    private (int Code, string Out) Run(params string[] args) => Run([], args);

    /// <summary>The same with the environment variables <paramref name="env"/>; a run still going after five minutes
    /// is killed.</summary>
    private (int Code, string Out) Run((string Name, string Value)[] env, params string[] args)
    {
        // Working in the fixture folder lets relative input and output names such as "out.jpg"
        // resolve there.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = raws.Dir };
        // The program's dll is expected beside the test assembly.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sydevel.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (name, value) in env) psi.Environment[name] = value;
        using var p = Process.Start(psi)!;
        // Both streams are read asynchronously before waiting, so a child that fills one pipe
        // cannot stall while the test waits for it to exit.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        // On timeout the whole process tree is killed; the second wait has no limit, so ExitCode
        // is only read once the process has ended.
        if (!p.WaitForExit(TimeSpan.FromMinutes(5))) p.Kill(true);
        p.WaitForExit();
        // Standard output comes first, then standard error, so assertions can match text from
        // either.
        return (p.ExitCode, output.Result + err.Result);
    }

    /// <summary>Runs a command that must succeed; its output is the failure message otherwise.</summary>
    private string Ok(params string[] args)
    {
        var (code, text) = Run(args);
        Assert.True(code == 0, $"exit {code}: {text}");
        return text;
    }

    private static (MagickFormat, uint, uint, uint) Info(string path)
    {
        // Tuple order is format, width, height, depth; tests compare whole tuples or use Item1 and
        // Item2.
        using var m = new MagickImage(path);
        return (m.Format, m.Width, m.Height, m.Depth);
    }

    [Fact]
    public void LicenseUsageAndFormats()
    {
        var text = Ok("license");
        Assert.Contains("GNU GPL", text);
        // Multiline match takes the path after "Licence: " or "Third-party notices: ", allowing a
        // trailing \r; the licence path comes first.
        var paths = Regex.Matches(text, "^(?:Licence|Third-party notices): (.+?)\\r?$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(2, paths.Length);
        Assert.All(paths, p => Assert.True(File.Exists(p), p));
        Assert.Equal(["GNU GENERAL PUBLIC LICENSE", "Version 3, 29 June 2007"], File.ReadLines(paths[0]).Take(2).Select(l => l.Trim()));
        // No arguments prints usage and exits 1, and render with an input but no output also exits
        // 1.
        var (code, usage) = Run();
        Assert.Equal(1, code);
        Assert.Contains("Usage:", usage);
        Assert.Equal(1, Run("render", raws.Photo).Code);
        text = Ok("formats");
        // Each format must be listed on its own line followed by spaces and "yes".
        foreach (var f in new[] { "Jpeg", "HeicGainMap", "Tiff", "WebP", "Avif", "Heic", "Jxl" })
            Assert.Matches($"(?m)^{f} +yes", text);
        Assert.Contains("HEIC encoder: sydevel-heifenc", text);
    }

    [Fact]
    public void InfoScanAndThumbs()
    {
        var text = Ok("info", raws.Photo);
        Assert.Contains("Canon EOS 5D Mark III | EF24-105mm f/4L IS USM | ISO 100 1/125s f/8 50mm | 960x640", text);
        Assert.Contains("auto: Canon EF 24-105mm f/4L IS USM", text);
        // The exit code of scan is not checked; only its HDR and panorama groupings are.
        text = Run("scan", raws.Dir).Out;
        Assert.Contains("HDR? 3 files, EV spread 4.0", text);
        Assert.Contains("PANO? 3 files", text);
        // thumbs writes one JPEG per input, named after it, into the folder given first.
        Assert.Equal(0, Run("thumbs", D("thumbs"), raws.Photo, D("brk0.dng")).Code);
        Assert.Equal(MagickFormat.Jpeg, Info(D("thumbs/photo.jpg")).Item1);
        Assert.True(File.Exists(D("thumbs/brk0.jpg")));
    }

    [Fact]
    public void RenderWritesEachFormat()
    {
        // --long 320 scales the long side, so 960x640 becomes 320x213 (640 * 320 / 960 ≈ 213.3).
        var text = Ok("render", raws.Photo, "out.jpg", "--long", "320", "--exposure", "0.5");
        Assert.Contains("GPU: ", text);
        Assert.Contains("lens: Canon EF 24-105mm f/4L IS USM", text);
        Assert.Equal((MagickFormat.Jpeg, 320u, 213u, 8u), Info(D("out.jpg")));
        // Exit codes of these renders are not checked; the file checks that follow stand in for
        // them. Without --long the TIFF keeps 960x640.
        Run("render", raws.Photo, "out.tif", "--16", "--cs", "prophoto", "--nr", "nlm", "--demosaic", "bilinear");
        Assert.Equal((MagickFormat.Tiff, 960u, 640u, 16u), Info(D("out.tif")));
        Run("render", raws.Photo, "hdr.heic", "--hdr", "--long", "320", "--film", "portra");
        Assert.Equal((MagickFormat.Heic, 320u, 213u, 8u), Info(D("hdr.heic")));
        // With --hdr a .jpg output carries a second image; the mpf profile is the index that
        // points at it.
        Run("render", raws.Photo, "hdr.jpg", "--hdr", "--long", "320");
        using var ultra = new MagickImage(D("hdr.jpg"));
        Assert.NotNull(ultra.GetProfile("mpf"));
    }

    [Fact]
    public void BatchCountsFailuresAndFinishes()
    {
        var dir = Directory.CreateDirectory(D("batch")).FullName;
        File.Copy(raws.Photo, Path.Combine(dir, "a.dng"), true);
        // 4096 zero bytes give a .dng that cannot be decoded.
        File.WriteAllBytes(Path.Combine(dir, "broken.dng"), new byte[4096]);
        var (code, text) = Run("batch", "--log", dir, "--out", D("batch-out"), "--preset", "png");
        // Exit code 2 means the batch finished with at least one failure.
        Assert.Equal(2, code);
        Assert.Contains("error: broken.dng", text);
        Assert.Contains("Finished: 1 ok, 1 failed", text);
        Assert.Equal(MagickFormat.Png, Info(D("batch-out/a.png")).Item1);

        // Without a usable GPU the batch stops with the device's error instead of waiting for ever.
        (code, text) = Run([("VK_ICD_FILENAMES", "/nonexistent.json")], "batch", dir, "--out", D("batch-nogpu"));
        // Pointing the Vulkan loader at a missing driver manifest leaves no device; the device's
        // error name must be printed.
        Assert.NotEqual(0, code);
        Assert.Contains("ErrorIncompatibleDriver", text);
    }

    [Fact]
    public void BenchTimesPreviewAndExport()
    {
        var text = Ok("bench", D("pano0.dng"));
        Assert.Contains("fit: tone change", text);
        Assert.Matches(@"export full res: \d+ ms", text);
    }

    [X64Fact]
    public void HdrAndPanoMergeFiles()
    {
        // The merge keeps the 480x320 size of the brackets.
        var text = Ok("hdr", D("brk0.dng"), D("brk1.dng"), D("brk2.dng"), "--out", "m.aphdr");
        Assert.Contains("saved m.aphdr (480x320)", text);
        text = Ok("pano", D("pano0.dng"), D("pano1.dng"), D("pano2.dng"), "--out", "p.aphdr");
        Assert.Contains("aligned 3 frames", text);
        Assert.True(File.Exists(D("p.aphdr")));
        Run("render", "p.aphdr", "p.png");
        // A stitched width above 600 is more than one 480-pixel frame.
        Assert.True(Info(D("p.png")).Item2 > 600);
    }

    [X64Fact]
    public void HdrtestAndPanotestWriteTheirFrames()
    {
        var text = Ok("hdrtest", raws.Photo, "ht");
        Assert.Contains("mean |log2 error|", text);
        Assert.True(File.Exists(D("ht.aphdr")) && File.Exists(D("ht_mid.aphdr")));
        text = Ok("panotest", raws.Photo, "pt");
        Assert.Contains("stitched", text);
        Assert.All(new[] { "pt.aphdr", "pt_f0.aphdr", "pt_f2.aphdr" }, f => Assert.True(File.Exists(D(f))));
    }

    [X64Fact]
    public void PerspectiveWritesEveryMode()
    {
        var text = Ok("perspective", raws.Photo, "persp");
        Assert.Contains("histogram straighten:", text);
        foreach (var f in new[] { "persp_0orig.jpg", "persp_1Level.jpg", "persp_4Full.jpg" })
            Assert.Equal(1200u, Info(D(f)).Item2);
    }

    [Fact]
    public void DustFindsPaintedSpecks()
    {
        // The command must find all four specks it painted into a fake sky and report the source
        // for the manual spot.
        var text = Ok("dust", raws.Photo, "dust", "50", "--fakesky", "--fakedust", "4", "--manual", "300,200,12");
        Assert.Contains("synthetic dust found: 4/4", text);
        Assert.Contains("manual spot source", text);
        Assert.Equal(MagickFormat.Jpeg, Info(D("dust_crops.jpg")).Item1);
        Assert.Contains("synthetic lens dust found: 1/1", Run("dust", raws.Photo, "lens", "--fakesky", "--fakelens", "1", "--nosensor").Out);
    }

    [Fact]
    public void HeicTools()
    {
        // --save writes q60_fast.heic into the fixture folder, which heiccheck reads below.
        var text = Ok("heicq", raws.Photo, "--long", "320", "--q", "60", "--preset", "fast", "--save", raws.Dir);
        Assert.Matches(@"HEIC q60  fast .* PSNR \d+\.\d+ dB", text);
        Assert.Equal(MagickFormat.Heic, Info(D("q60_fast.heic")).Item1);
        Assert.Matches(@"^\d+ bytes", Run("wicheic", "w.heic", "64", "48").Out);
        Assert.Equal((MagickFormat.Heic, 64u, 48u, 8u), Info(D("w.heic")));
        // A reference at the same 320 long side lets heiccheck compare two 320x213 images.
        Run("render", raws.Photo, "ref.png", "--long", "320");
        text = Run("heiccheck", "q60_fast.heic", "ref.png").Out;
        Assert.Matches(@"libheif: 320x213  mean \|diff\| vs reference \d", text);
        Assert.Contains("WIC:     320x213", text);
    }
}
