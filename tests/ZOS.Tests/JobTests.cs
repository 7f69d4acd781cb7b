/*
 * Tests that drive the program's task entry points against the ZOS-API stubs, each job in its own
 * folders under one temporary root. Whole runs go through Main by reflection, using a written task
 * file, and then read back out.txt. The per-type runners are called directly after StartTask fills
 * the program's statics, because the stub's licence check stops Main. Assertions cover out.txt
 * lines, files left in the task folders and text written to standard error.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HPCShared;
using Xunit;
using ZOSAPI;
using ZOSApplication1;

namespace ZOS.Tests
{
  // Program keeps its state in statics: these tests run one at a time, in this one class.
  public class JobTests
  {
    /// <summary>
    /// This is built once, on first use of the class, and every test's Input and Output folders sit
    /// under it.
    /// </summary>
    static readonly string Root = MakeRoot();

    static string MakeRoot()
    {
      var root = Path.Combine(Path.GetTempPath(), "zos-tests-" + Guid.NewGuid().ToString("N"));
      var envFile = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "hpcenv.ini");
      // This points HPCUtilities' input and output roots under the temp root for the whole test
      // process. The file is written beside Program's assembly.
      File.WriteAllLines(envFile, new[]
      {
        "InputFolder=" + Path.Combine(root, "Input"),
        "OutputFolder=" + Path.Combine(root, "Output")
      });
      HPCUtilities.ReadEnv(envFile);
      return root;
    }

    static string NewJob()
    {
      // The GUID gives each test its own job folders, so one test's out.txt or errors.txt can't be
      // read by another.
      return Path.GetFileName(Root) + "-" + Guid.NewGuid().ToString("N");
    }

    static string OutputFolder(string jobId, params string[] names)
    {
      return Path.Combine(new[] { Root, "Output", jobId }.Concat(names).ToArray());
    }

    static string[] RunMain(string jobId, params string[] taskLines)
    {
      var inputFolder = Path.Combine(Root, "Input", jobId);
      Directory.CreateDirectory(inputFolder);
      File.WriteAllLines(Path.Combine(inputFolder, "task.txt"), taskLines);
      // Main is non-public and static, so it is found by reflection. It is passed the job id, the
      // task file name and the output file name.
      typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
          .Invoke(null, new object[] { new[] { jobId, "task.txt", "out.txt" } });
      return File.ReadAllLines(OutputFolder(jobId, "out.txt"));
    }

    static void AssertFailed(string jobId, string[] output, string error)
    {
      var errorFile = OutputFolder(jobId, "errors.txt");
      // A failed run must put the errors file path on out.txt's first line and the message inside
      // that file.
      Assert.Equal(errorFile, output[0]);
      Assert.Contains(error, File.ReadAllLines(errorFile));
    }

    static void SetStatic(string name, object value)
    {
      typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
    }

    // As Main and LoadOS would set them after a valid licence.
    static void StartTask(string jobId)
    {
      SetStatic("ErrorFile", OutputFolder(jobId, "errors.txt"));
      // The stub connection's application always fails its licence check, so tests that need
      // OpticStudio set this here instead of going through Main.
      SetStatic("ZOSApp", new ZOSAPI_Connection().CreateNewApplication());
    }

    static string MakeZar(params string[] lensLines)
    {
      var zar = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".zar");
      Directory.CreateDirectory(Root);
      using (var zip = ZipFile.Open(zar, ZipArchiveMode.Create))
      {
        // Lines are joined with \n, which the stub's ReadAllLines splits again. The empty lens.zda
        // entry gives the archive a second file.
        using (var sw = new StreamWriter(zip.CreateEntry("lens.zmx").Open()))
          sw.Write(string.Join("\n", lensLines));
        zip.CreateEntry("lens.zda");
      }
      return zar;
    }

    static string CaptureErrors(Action action)
    {
      var stderr = Console.Error;
      var log = new StringWriter();
      Console.SetError(log);
      try
      {
        action();
      }
      finally
      {
        // This is restored in finally, so a throwing action can't leave standard error redirected
        // for later tests.
        Console.SetError(stderr);
      }
      return log.ToString();
    }

    [Fact]
    public void PrimeTaskWritesFactors()
    {
      // 360 = 2·2·2·3·3·5, so after the empty line and 360 come the count 6 and the six prime
      // factors.
      var output = RunMain(NewJob(), "None", "", "1", "1", "1", "False", "English", "360");

      Assert.Equal(new[] { "", "360", "6", "2", "2", "2", "3", "3", "5" }, output);
    }

    [Fact]
    public void ExtraTaskLineIsReportedInErrorsFile()
    {
      var jobId = NewJob();
      // A ninth line, 7, after the eight lines that succeed above, must be rejected.
      var output = RunMain(jobId, "None", "", "1", "1", "1", "False", "English", "360", "7");

      AssertFailed(jobId, output, "Invalid settings!");
    }

    [Fact]
    public void OpticStudioTaskStopsAtLicenceCheck()
    {
      var jobId = NewJob();
      var output = RunMain(jobId, "Global", "lens.zar", "1", "1", "1", "True", "English", "1", "True");

      AssertFailed(jobId, output, "Failed to connect to OpticStudio!");
    }

    static void AssertOptimized(string algorithm, Action<string, string, string> run)
    {
      var jobId = NewJob();
      var zar = MakeZar("MODE Sequential", "MF 1.25");
      var outFile = OutputFolder(jobId, "out.txt");
      StartTask(jobId);

      var log = CaptureErrors(() => run(jobId, zar, outFile));

      var taskDir = OutputFolder(jobId, "Task1");
      var lens = Path.Combine(taskDir, "lens.zmx");
      // The expected lines are an empty line, 1, the merit 1.25 from the MF line, the restored
      // lens in Task1, and that folder.
      Assert.Equal(new[] { "", "1", "1.25", lens, taskDir }, File.ReadAllLines(outFile));
      // The stub optimizer leaves the system unchanged, so the saved lens must still hold the same
      // two lines.
      Assert.Equal(new[] { "MODE Sequential", "MF 1.25" }, File.ReadAllLines(lens));
      // The stub's Optimizer.Run logs its algorithm to standard error, which is how the chosen
      // algorithm is checked.
      Assert.Contains(algorithm, log);
      Assert.False(File.Exists(Path.Combine(Root, "Input", jobId, "lens.zda")));
    }

    [Fact]
    public void GlobalTaskOptimizesRestoredLens()
    {
      AssertOptimized("DampedLeastSquares",
          (jobId, zar, outFile) => Program.RunGlobal(jobId, 1, zar, 2, true, 1, outFile));
    }

    [Fact]
    public void HammerTaskOptimizesRestoredLens()
    {
      AssertOptimized("OrthogonalDescent",
          (jobId, zar, outFile) => Program.RunHammer(jobId, 1, zar, 2, false, 1, outFile));
    }

    [Fact]
    public void SecondTaskOfJobReusesRestoredZar()
    {
      var jobId = NewJob();
      var zar = MakeZar("MODE Sequential", "MF 1");
      StartTask(jobId);

      // The second call comes after the .zar is deleted, so it can only succeed by reusing the
      // lens already extracted into the job's input folder.
      var zmxFile = Program.WriteZar(jobId, zar);
      File.Delete(zar);
      var again = Program.WriteZar(jobId, zar);
      SetStatic("ZOSApp", null);

      Assert.Equal(Path.Combine(Root, "Input", jobId, "lens.zmx"), zmxFile);
      Assert.Equal(zmxFile, again);
    }

    [Fact]
    public void GlobalActionRunsOnceForConcurrentTasks()
    {
      var jobId = NewJob();
      var runs = 0;
      // Four tasks race for the lock. Each action sleeps 200 ms while holding it, so the others
      // must wait and then read the first result.
      var tasks = Enumerable.Range(0, 4).Select(i => Task.Run(() =>
          HPCUtilities.RunGlobalAction(jobId, "action", () =>
          {
            Interlocked.Increment(ref runs);
            Thread.Sleep(200);
            return "result " + i;
          }))).ToArray();

      Assert.Single(tasks.Select(t => t.Result).Distinct());
      Assert.Equal(1, runs);
    }

    [Fact]
    public void RayTraceTaskSavesDetectors()
    {
      var jobId = NewJob();
      // The sources hold 1000 and 500 rays (Par2) and power 8 and 4 (Par3). The detectors are
      // objects 4 and 5, hence det_4.dat and det_5.dat.
      var zar = MakeZar("MODE Nonsequential", "OBJ SourcePoint 1 1000 8", "OBJ StandardLens 0 0 0",
          "OBJ SourceRectangle 1 500 4", "OBJ DetectorRectangle 0 0 0", "OBJ DetectorVolume 0 0 0");
      var outFile = OutputFolder(jobId, "out.txt");
      StartTask(jobId);

      Program.RunNSCRT(jobId, 2, 4, zar, 1, false, false, false, false, 2, outFile);

      var taskDir = OutputFolder(jobId, "Task2");
      var detectors = new[] { Path.Combine(taskDir, "det_4.dat"), Path.Combine(taskDir, "det_5.dat") };
      Assert.Equal(new[] { "", "0", "0", "3000", taskDir }.Concat(detectors), File.ReadAllLines(outFile));
      var seed = HPCUtilities.GetRandomSeed(Encoding.UTF8.GetBytes(jobId));
      // The stub traces whatever the sources hold when it runs. Power 3 and 3000 rays, against 12
      // and 1500 in the lens file, show the task rewrites the source parameters first. The seed is
      // the one GetRandomSeed gives for the UTF-8 job id.
      var result = string.Format("Power 3\nRays 3000\nSeed {0}\nTask 2\n", seed);
      Assert.All(detectors, d => Assert.Equal(result, File.ReadAllText(d)));
    }

    [Fact]
    public void RayTraceTaskRefusesSequentialSystem()
    {
      var jobId = NewJob();
      var zar = MakeZar("MODE Sequential", "MF 1");
      var outFile = OutputFolder(jobId, "out.txt");
      StartTask(jobId);

      var log = CaptureErrors(() => Program.RunNSCRT(jobId, 1, 1, zar, 1, false, false, false, false, 1, outFile));

      Assert.Contains("Only NSC systems are supported!", log);
      // The missing out.txt shows the refusal ends the task before any results are written.
      Assert.False(File.Exists(outFile));
    }

    [Fact]
    public void ToleranceTaskSavesBestWorstAndTolData()
    {
      var jobId = NewJob();
      var zar = MakeZar("MODE Sequential", "MF 2");
      var topFile = Path.Combine(Root, jobId + ".top");
      File.WriteAllText(topFile, "TRAD 1 -0.1 0.1");
      var outFile = OutputFolder(jobId, "out.txt");
      // This asks for one core more than the machine has. The stub clamps SetupCore to
      // ProcessorCount − 1, and GetSetupCoreAt adds one to the index, so the log should show the
      // request and the processor count.
      var cores = Environment.ProcessorCount + 1;
      StartTask(jobId);

      var log = CaptureErrors(() => Program.RunMCT(jobId, 1, zar, topFile, cores, 10, outFile));

      var taskDir = OutputFolder(jobId, "Task1");
      var files = new[] { "MC_BEST.ZMX", "MC_WORST.ZMX", "toldata.ztd" }.Select(f => Path.Combine(taskDir, f)).ToArray();
      // The tolerancing stub writes its three files beside the lens file, so finding them in Task1
      // shows the lens was restored there.
      Assert.Equal(new[] { "" }.Concat(files).Concat(new[] { taskDir }), File.ReadAllLines(outFile));
      Assert.All(files, f => Assert.True(File.Exists(f)));
      Assert.Contains("Target Cores: " + cores, log);
      Assert.Contains("Actual Cores: " + Environment.ProcessorCount, log);
    }
  }
}
