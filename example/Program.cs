/*
 * Drives the helper classes end to end from the command line: each argument's image is enrolled,
 * the last argument is verified against every stored template, and then it is identified among
 * them. Every operation goes through Scan, which copies the image to finger.pgm, the file the
 * scanner reads, hooks the progress events and blocks until the completion handler sets the shared
 * event. Operations therefore run strictly one after another. The completion handler writes
 * Succeeded before releasing the wait, so the code after each Scan reads the outcome of that
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using Zensavio.SDKHelper;

// Enrols each PGM image as a finger, verifies the last one against each template and identifies it.
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- A.pgm [B.pgm ...]");
    return 1;
}
string Last = args[^1];
Bitmap Frame = null;
// Auto-reset, so each Set releases exactly one WaitOne and the event is ready again for the next
// operation.
var Done = new AutoResetEvent(false);
var Records = new List<FtrIdentifyRecord>();
bool Succeeded = false;

void Scan(ZensavioSdkBase Sdk, string Image, Action Start)
{
    File.Copy(Image, "finger.pgm", true);
    Sdk.OnPutOn += p => Console.WriteLine($"  put on {p.dwCount}/{p.dwTotal}");
    Sdk.OnTakeOff += p => Console.WriteLine("  take off");
    // Keeps only the latest frame from any operation; it is saved once at the end.
    Sdk.UpdateScreenImage += b => { Console.WriteLine($"  frame {b.Width}x{b.Height}"); Frame = b; };
    Start();
    Done.WaitOne();
}

void Completed(bool bSuccess, int nResult)
{
    Succeeded = bSuccess;
    if (!bSuccess)
        Console.WriteLine($"  error {nResult}");
    Done.Set();
}

foreach (string Image in args)
{
    Console.WriteLine($"enrol {Image}");
    using var Enrollment = new ZensavioEnrollment();
    Enrollment.OnEnrollmentComplete += Completed;
    Scan(Enrollment, Image, Enrollment.Enrollment);
    if (Succeeded)
    {
        Console.WriteLine($"  template {Enrollment.Template.Length} bytes, quality {Enrollment.Quality}");
        // Only successful enrolments become records, keyed by the file name, so the index
        // Identification returns points straight into Records.
        Records.Add(new FtrIdentifyRecord { KeyValue = Encoding.UTF8.GetBytes(Path.GetFileName(Image)), Template = Enrollment.Template });
    }
}

foreach (FtrIdentifyRecord Record in Records)
{
    Console.WriteLine($"verify {Last} against {Encoding.UTF8.GetString(Record.KeyValue)}");
    using var Verification = new ZensavioVerification(Record.Template);
    Verification.OnVerificationComplete += (s, c, m) => Completed(s, c);
    Scan(Verification, Last, Verification.Verification);
    Console.WriteLine($"  match {Verification.Result}, FAR value {Verification.FARNValue}");
}

Console.WriteLine($"identify {Last}");
using var Identification = new ZensavioIdentification();
Identification.OnGetBaseTemplateComplete += Completed;
Scan(Identification, Last, Identification.GetBaseTemplate);
// Identification throws InvalidOperationException unless a base template was obtained, hence this
// check.
if (Succeeded)
{
    int Index = Identification.Identification(Records.ToArray());
    Console.WriteLine(Index < 0 ? "  no match" : $"  match {Encoding.UTF8.GetString(Records[Index].KeyValue)}");
}

Frame?.Save("frame.png");
return 0;
