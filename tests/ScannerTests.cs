/*
 * Drives the helper classes against a scanner that reads finger.pgm, which Finger rewrites with a
 * 32 by 24 image drawn by a pixel function. Wait turns each completion event into a result with a
 * ten second limit. Enrol, Template, Verify and GetBaseTemplate build on Wait, so each test runs
 * its operations one after another. The pixel functions serve as different fingers: NearA is A
 * brightened by 16, B is a vertical ramp, C is an 8 by 6 checkerboard of 0 and 200, and Unknown
 * has alternating columns of 250 and 249.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zensavio.SDKHelper;

// The tests share one scanner and its finger.pgm.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ScannerTests
{
    // The stand-in's codes.
    const int Cancelled = 1, NoFinger = 2, InvalidParam = 3;

    static readonly Func<int, int, int> A = (x, y) => 40 + x * 5 + y, NearA = (x, y) => 56 + x * 5 + y,
        B = (x, y) => 200 - y * 7, C = (x, y) => (x / 8 + y / 6) % 2 * 200, Unknown = (x, y) => 250 - x % 2;

    static void Finger(Func<int, int, int> Pixel)
    {
        // Binary PGM header: width 32, height 24 and maximum gray 255, followed by one byte per
        // pixel, row by row.
        var Image = new List<byte>(System.Text.Encoding.ASCII.GetBytes("P5 32 24 255\n"));
        for (int y = 0; y < 24; y++)
            for (int x = 0; x < 32; x++)
                Image.Add((byte)Pixel(x, y));
        File.WriteAllBytes("finger.pgm", Image.ToArray());
    }

    static T Wait<T>(Action<Action<T>> Start)
    {
        var Done = new TaskCompletionSource<T>();
        // TrySetResult is used because handlers pile up on an object enrolled more than once.
        // Earlier handlers fire again with their already completed sources, and TrySetResult
        // ignores them instead of throwing.
        Start(r => Done.TrySetResult(r));
        Assert.True(Done.Task.Wait(10000));
        return Done.Task.Result;
    }

    static (bool, int) Enrol(ZensavioEnrollment Enrollment) =>
        Wait<(bool, int)>(Done => { Enrollment.OnEnrollmentComplete += (s, c) => Done((s, c)); Enrollment.Enrollment(); });

    static byte[] Template(Func<int, int, int> Pixel)
    {
        Finger(Pixel);
        using var Enrollment = new ZensavioEnrollment();
        Assert.Equal((true, 0), Enrol(Enrollment));
        return Enrollment.Template;
    }

    static bool Verify(byte[] Template, Func<int, int, int> Pixel, FarnValues Level = FarnValues.farn_normal)
    {
        Finger(Pixel);
        using var Verification = new ZensavioVerification(Template) { FARNLevel = Level };
        var (Success, Code, Match) = Wait<(bool, int, bool)>(Done =>
        {
            Verification.OnVerificationComplete += (s, c, m) => Done((s, c, m));
            Verification.Verification();
        });
        Assert.Equal((true, 0, Match), (Success, Code, Verification.Result));
        // A match is expected exactly when the reported FAR value reaches the numeric value of the
        // chosen level.
        Assert.Equal(Match, Verification.FARNValue >= (int)Level);
        return Match;
    }

    static (bool, int) GetBaseTemplate(ZensavioIdentification Identification) =>
        Wait<(bool, int)>(Done => { Identification.OnGetBaseTemplateComplete += (s, c) => Done((s, c)); Identification.GetBaseTemplate(); });

    [Fact]
    public void EnrolmentScansMaxModelsFramesWithFeedbackAndGivesATemplatePerFinger()
    {
        Finger(A);
        using var Enrollment = new ZensavioEnrollment();
        var Signals = new List<string>();
        Bitmap Frame = null;
        Enrollment.OnPutOn += p => Signals.Add($"on {p.dwCount}/{p.dwTotal}");
        Enrollment.OnTakeOff += p => Signals.Add($"off {p.dwCount}/{p.dwTotal}");
        Enrollment.UpdateScreenImage += b => { Signals.Add("frame"); Frame = b; };

        Assert.Equal((true, 0), Enrol(Enrollment));
        // Each of the MaxModels scans yields a put-on, a frame and a take-off, so five scans give
        // fifteen signals.
        Assert.Equal(Enrollment.MaxModels * 3, Signals.Count);
        Assert.Equal(new[] { "on 1/5", "frame", "off 1/5" }, Signals.GetRange(0, 3));
        Assert.Equal("off 5/5", Signals[^1]);
        Assert.Equal(new Size(32, 24), Frame.Size);
        // A(5, 3) = 40 + 25 + 3 = 68; the gray palette makes the red channel equal the raw byte.
        Assert.Equal(A(5, 3), Frame.GetPixel(5, 3).R);
        Assert.Equal(100u, Enrollment.Quality);
        Assert.Equal(Enrollment.Template, Template(A));
        Assert.NotEqual(Enrollment.Template, Template(B));
    }

    [Fact]
    public void FakeSourceIsCancelledUnlessTheHandlerGoesOnAndAMissingFingerFails()
    {
        Finger((x, y) => 77);
        using var Enrollment = new ZensavioEnrollment();
        // A uniform image is expected to be flagged as a fake source. With no OnFakeSource handler
        // it is cancelled and the template is null.
        Assert.Equal((false, Cancelled), Enrol(Enrollment));
        Assert.Null(Enrollment.Template);

        Enrollment.OnFakeSource += p => true;
        Assert.Equal((true, 0), Enrol(Enrollment));

        File.Delete("finger.pgm");
        Assert.Equal((false, NoFinger), Enrol(Enrollment));
    }

    [Fact]
    public void SettingsAreHandedToTheDeviceAndChangeOnlyWhenReady()
    {
        Finger(A);
        using var Enrollment = new ZensavioEnrollment();
        Enrollment.VersionCompatible = VersionCompatible.ftr_version_previous;
        Assert.Equal((true, 0), Enrol(Enrollment));
        // The test expects the chosen version to show up in the template's first byte.
        Assert.Equal((byte)VersionCompatible.ftr_version_previous, Enrollment.Template[0]);

        Assert.Equal(FarnValues.farn_normal, Enrollment.FARNLevel);
        Enrollment.FARN = 40;
        Assert.Equal(FarnValues.farn_custom, Enrollment.FARNLevel);
        Assert.Throws<ArgumentException>(() => Enrollment.FARNLevel = FarnValues.farn_custom);

        var Release = new ManualResetEventSlim();
        // Blocking in the first put-on keeps the enrolment running on its own thread while the
        // checks below see it in progress. Release.Set lets it finish, and Wait collects the
        // completion.
        Enrollment.OnPutOn += p => Release.Wait();
        Wait<bool>(Done =>
        {
            Enrollment.OnEnrollmentComplete += (s, c) => Done(s);
            Enrollment.Enrollment();
            Assert.Throws<InvalidOperationException>(() => Enrollment.Template);
            Assert.Throws<InvalidOperationException>(() => Enrollment.Enrollment());
            Assert.Throws<InvalidOperationException>(() => Enrollment.FARNLevel = FarnValues.farn_low);
            Assert.Throws<InvalidOperationException>(() => Enrollment.MIOTControlOff = true);
            Release.Set();
        });
    }

    [Fact]
    public void DisposedObjectsThrow()
    {
        var Enrollment = new ZensavioEnrollment();
        Enrollment.Dispose();
        Enrollment.Dispose();
        Assert.Throws<ObjectDisposedException>(() => Enrollment.Enrollment());
        Assert.Throws<ObjectDisposedException>(() => Enrollment.FARN);
    }

    [Fact]
    public void VerificationMatchesTheEnrolledFingerOnly()
    {
        byte[] Enrolled = Template(A);
        Assert.True(Verify(Enrolled, A));
        Assert.False(Verify(Enrolled, B));
    }

    [Fact]
    public void ANearFingerMatchesAtALooseFarLevelOnly()
    {
        byte[] Enrolled = Template(A);
        Assert.True(Verify(Enrolled, NearA, FarnValues.farn_low));
        // The same near finger passes the loosest preset and fails the strictest, so the level
        // takes effect.
        Assert.False(Verify(Enrolled, NearA, FarnValues.farn_max));
    }

    [Fact]
    public void IdentificationFindsTheMatchingRecord()
    {
        var Records = new[] { A, B, C }.Select(f => new FtrIdentifyRecord { Template = Template(f) }).ToArray();
        using var Identification = new ZensavioIdentification();
        Finger(B);
        Assert.Equal((true, 0), GetBaseTemplate(Identification));
        // B is the second record, so index 1. The Unknown image below matches none and gives -1.
        Assert.Equal(1, Identification.Identification(Records));

        Finger(Unknown);
        Assert.Equal((true, 0), GetBaseTemplate(Identification));
        Assert.Equal(-1, Identification.Identification(Records));
    }

    [Fact]
    public void IdentificationNeedsABaseTemplateAndThrowsTheDeviceCode()
    {
        // A FARN of -1 passes the scans but is refused when identification hands it to the device,
        // giving InvalidParam.
        using var Identification = new ZensavioIdentification() { FARN = -1 };
        Assert.Throws<InvalidOperationException>(() => Identification.BaseTemplate);
        Assert.Throws<InvalidOperationException>(() => Identification.Identification(new FtrIdentifyRecord[0]));

        File.Delete("finger.pgm");
        Assert.Equal((false, NoFinger), GetBaseTemplate(Identification));
        Assert.Throws<InvalidOperationException>(() => Identification.BaseTemplate);

        Finger(A);
        Assert.Equal((true, 0), GetBaseTemplate(Identification));
        Assert.Equal(InvalidParam, Assert.Throws<ZensavioException>(() => Identification.Identification(new FtrIdentifyRecord[0])).ErrorCode);
        // The base template survives the failed identification, since the state returns to
        // ready_to_continue.
        Assert.NotNull(Identification.BaseTemplate);
    }
}
