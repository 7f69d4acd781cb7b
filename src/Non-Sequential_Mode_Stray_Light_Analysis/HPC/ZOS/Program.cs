/*
 * Runs one task of a distributed OpticStudio job from the command line. Main resolves the job's
 * input and output files. ProcessJob reads a line-indexed settings file and dispatches to a runner
 * for global or Hammer optimization, non-sequential ray tracing, Monte Carlo tolerancing, or a
 * prime-factorization test job. Each OpticStudio runner first restores the ZAR archive through
 * WriteZar, copies the resulting lens file into its own Task folder, works on that copy and writes
 * a plain-text result file. The connection lives in the static ZOSApp, which InitZOS creates once
 * and CloseOS releases in each runner's finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using HPCShared;
using Microsoft.Win32;
using ZOSAPI;
using ZOSAPI.Editors.NCE;
using ZOSAPI.Preferences;
using ZOSAPI.Tools;
using ZOSAPI.Tools.General;
using ZOSAPI.Tools.Optimization;
using ZOSAPI.Tools.RayTrace;
using ZOSAPI.Tools.Tolerancing;
using ZOSAPI_NetHelper;

namespace ZOSApplication1
{
  public class Program
  {
    /// <summary>
    /// Path of errors.txt in the job output folder. Main sets it before anything can call LogError
    /// or StartOutput.
    /// </summary>
    static string ErrorFile;
    /// <summary>
    /// Path of the lens file last produced by DoWriteZar.
    /// </summary>
    static string LastZmx;
    /// <summary>
    /// Copied from the settings file before connecting, because LoadOS reads it to pick the ACIS
    /// command.
    /// </summary>
    public static bool UseACIS;

    /// <summary>
    /// Connection wrapper used by ProcessJob; any exception becomes an errors.txt entry and a false
    /// result.
    /// </summary>
    static bool GlobalInit(HPCLang lang, string outFolder)
    {
      try
      {
        var result = InitZOS(lang, outFolder);
        Console.WriteLine(string.Format("Did init: {0}", result));
        return result;
      }
      catch (Exception e)
      {
        LogError(e.Message);
        return false;
      }
    }

    static void LogError(string error)
    {
      // Writes UTF-8 without a byte-order mark and appends, so successive errors accumulate in one
      // file.
      Encoding utf8 = new UTF8Encoding(false);
      using (var sw = new StreamWriter(ErrorFile, true, utf8))
      {
        sw.WriteLine(error);
      }
    }

    /// <summary>
    /// [0] => task type
    /// [1] => job id
    /// [2] => input file
    /// [3] => output file
    /// </summary>
    private static void Main(string[] args)
    {
      // Environment settings come from hpcenv.ini beside the executable when it exists; otherwise
      // the ENGR defaults are used.
      var envFile = Path.Combine(
              Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "hpcenv.ini");
      if (File.Exists(envFile))
        HPCUtilities.ReadEnv(envFile);
      else
        HPCUtilities.Init(HPCEnvironment.ENGR);

      // Only the last three arguments are read: job id, input name and output name. Any leading
      // arguments are ignored. Fewer than three throws before ErrorFile is set.
      var n = args.Length;
      if (n < 3)
        throw new Exception("Invalid number of arguments");

      var jobId = args[n - 3];
      var inFile = args[n - 2];
      var outFile = args[n - 1];

      // Set before the try, so the catch block can log and write an output file if a later step
      // fails.
      ErrorFile = Path.Combine(HPCUtilities.GetOutputFolder(jobId), "errors.txt");
      try
      {
        // Bare file names are resolved against the job's input and output folders.
        inFile = Path.Combine(HPCUtilities.GetInputFolder(jobId), inFile);
        outFile = Path.Combine(HPCUtilities.GetOutputFolder(jobId), outFile);

        ProcessJob(jobId, inFile, outFile);
      }
      catch (Exception e)
      {
        LogError(e.Message);
        // An output file is still created on failure. StartOutput puts the errors.txt path in it,
        // so the caller finds a result naming the error file.
        using (var sw = StartOutput(outFile))
        {
        }
      }
    }

    /// <summary>
    /// Every result file starts with this header line: the errors.txt path if that file exists,
    /// else an empty line. The caller disposes the returned writer.
    /// </summary>
    static StreamWriter StartOutput(string outFile)
    {
      var sw = new StreamWriter(outFile);
      if (File.Exists(ErrorFile))
        sw.WriteLine(ErrorFile);
      else
        sw.WriteLine();
      return sw;
    }

    static void ProcessJob(string jobId, string inFile, string outFile)
    {
      var jobType = JobTypes.Global;
      var signature = string.Empty;
      var lang = HPCLang.English;
      var taskData = new ZOSTaskData();

      using (var sr = new StreamReader(inFile))
      {
        string currLine;
        int i = 0;
        while ((currLine = sr.ReadLine()) != null)
        {
          switch (i)
          {
            case 0:
              jobType = (JobTypes)Enum.Parse(typeof(JobTypes), currLine);
              break;
            case 1:
              signature = currLine;
              break;
            case 2:
              taskData.TotalTasks = int.Parse(currLine);
              break;
            case 3:
              taskData.TaskNumber = int.Parse(currLine);
              break;
            case 4:
              taskData.NumCores = int.Parse(currLine);
              break;
            case 5:
              taskData.UseACIS = bool.Parse(currLine);
              break;
            case 6:
              // An unrecognised language, matched case-insensitively after trimming, falls back to
              // English instead of failing.
              if (!Enum.TryParse(currLine.Trim(), true, out lang))
                lang = HPCLang.English;
              break;

            // GLOBAL #7
            case 100:
              taskData.TaskTime = int.Parse(currLine);
              break;
            case 101:
              taskData.UseDLS = bool.Parse(currLine);
              break;

            // MC TOL #7
            case 200:
              taskData.NumMC = int.Parse(currLine);
              break;

            // NSCRT #7
            case 300:
              taskData.UsePolarization = bool.Parse(currLine);
              break;
            case 301:
              taskData.SplitRays = bool.Parse(currLine);
              break;
            case 302:
              taskData.ScatterRays = bool.Parse(currLine);
              break;
            case 303:
              taskData.IgnoreErrors = bool.Parse(currLine);
              break;
            case 304:
              taskData.RaysMult = double.Parse(currLine);
              break;

            // TEST JOB #7
            case 100000:
              taskData.NumberToFactor = int.Parse(currLine);
              break;
            default:
              throw new ArgumentException("Invalid settings!");
          }

          ++i;
          // After the seventh common line, i jumps to the job type's block. A type not listed here
          // leaves i at 7, which the switch rejects if another line follows.
          if (i == 7)
          {
            switch (jobType)
            {
              case JobTypes.Global:
              case JobTypes.Hammer:
                i = 100;
                break;
              case JobTypes.Tolerance:
                i = 200;
                break;
              case JobTypes.NSCRT: // NSCRT
                i = 300;
                break;
              case JobTypes.None: // Prime Factorization
                i = 100000;
                break;
            }
          }
        }
      }

      // Must be set before GlobalInit, since LoadOS sends the ACIS command based on it.
      UseACIS = taskData.UseACIS;
      // The prime test job runs without OpticStudio, so no connection is made for it.
      if (jobType != JobTypes.None)
        if (!GlobalInit(lang, HPCUtilities.GetOutputFolder(jobId)))
          throw new Exception("Failed to connect to OpticStudio!");

      switch (jobType)
      {
        case JobTypes.Global:
          // TaskTime is read as an int and passed as the runner's timeout in seconds.
          RunGlobal(jobId, taskData.TaskNumber, signature, taskData.NumCores,
              taskData.UseDLS,
              taskData.TaskTime, outFile);
          break;
        case JobTypes.Hammer:
          RunHammer(jobId, taskData.TaskNumber, signature, taskData.NumCores,
              taskData.UseDLS,
              taskData.TaskTime, outFile);
          break;
        case JobTypes.NSCRT: // NSC Ray Trace
          RunNSCRT(jobId, taskData.TaskNumber, taskData.TotalTasks, signature, taskData.NumCores,
              taskData.UsePolarization, taskData.SplitRays, taskData.ScatterRays,
              taskData.IgnoreErrors, taskData.RaysMult, outFile);
          break;
        case JobTypes.Tolerance: // Monte Carlos tolerance analysis
          // Tolerance jobs pack the ZAR and TOP names into the signature line, separated by '|',
          // e.g. "lens.zar|tol.top". Any other number of parts throws.
          var sigs = signature.Split('|');
          if (sigs.Length != 2)
            throw new ArgumentException("Missing TOP file!");

          RunMCT(jobId, taskData.TaskNumber, sigs[0], sigs[1], taskData.NumCores, taskData.NumMC,
              outFile);
          break;
        case JobTypes.None:
          RunPrime(jobId, taskData.TaskNumber, taskData.NumberToFactor, outFile);
          break;
        default:
          throw new NotImplementedException(jobType.ToString());
      }
    }

    public static void RunGlobal(string jobId, int taskNumber, string zarFile, int numCores,
        bool useDLS, double timeOutS, string outFile)
    {
      // Returns without writing an output file when no connection exists.
      if (!IsZOSInit())
        return;
      try
      {
        // A non-positive time budget defaults to 30 seconds.
        if (timeOutS <= 0) timeOutS = 30.0;
        var zos = ZOSApp as IZOSAPI_Application;
        var oss = zos.PrimarySystem;
        var zmxFile = WriteZar(jobId, zarFile);

        var taskDir = Path.Combine(HPCUtilities.GetOutputFolder(jobId), "Task" + taskNumber);
        Directory.CreateDirectory(taskDir);

        // Each task works on its own copy in its TaskN folder, overwriting any earlier copy there.
        var taskZmx = Path.Combine(taskDir, Path.GetFileName(zmxFile));
        File.Copy(zmxFile, taskZmx, true);
        oss.LoadFile(taskZmx, false);

        Console.Error.WriteLine("Input ZMX: " + oss.SystemFile);
        var globalOpt = oss.Tools.OpenGlobalOptimization();

        globalOpt.NumberOfCores = numCores;
        globalOpt.NumberToSave = OptimizationSaveCount.Save_10;
        globalOpt.Algorithm = useDLS ? OptimizationAlgorithm.DampedLeastSquares : OptimizationAlgorithm.OrthogonalDescent;

        // The optimizer runs for a fixed wall-clock budget: start, sleep timeOutS seconds, cancel,
        // then wait for it to stop before reading results.
        globalOpt.Run();
        Thread.Sleep(TimeSpan.FromSeconds(timeOutS));
        globalOpt.Cancel();
        globalOpt.WaitForCompletion();

        // The system count and merit function are read before Close.
        var numSystems = globalOpt.Systems;
        var mf = globalOpt.CurrentMeritFunction01;
        globalOpt.Close();

        var resFile = oss.SystemFile;
        oss.Save();

        Console.Error.WriteLine("Best ZMX: " + resFile);
        Console.Error.WriteLine("MF: " + mf);
        Console.Error.WriteLine("NS: " + numSystems);

        // Result lines after the header are the system count, the merit function, the lens file
        // path and the task folder.
        using (var sw = StartOutput(outFile))
        {
          sw.WriteLine(numSystems);
          sw.WriteLine(mf);
          sw.WriteLine(resFile);
          sw.WriteLine(taskDir);
        }
      }
      finally
      {
        CloseOS();
      }
    }

    public static void RunHammer(string jobId, int taskNumber, string zarFile, int numCores,
        bool useDLS, double timeOutS, string outFile)
    {
      if (!IsZOSInit())
        return;
      try
      {
        if (timeOutS <= 0) timeOutS = 30.0;
        var zos = ZOSApp as IZOSAPI_Application;
        var oss = zos.PrimarySystem;
        var zmxFile = WriteZar(jobId, zarFile);

        var taskDir = Path.Combine(HPCUtilities.GetOutputFolder(jobId), "Task" + taskNumber);
        Directory.CreateDirectory(taskDir);

        var taskZmx = Path.Combine(taskDir, Path.GetFileName(zmxFile));
        File.Copy(zmxFile, taskZmx, true);
        oss.LoadFile(taskZmx, false);

        Console.Error.WriteLine("Input ZMX: " + oss.SystemFile);
        // Same flow as RunGlobal, but with the Hammer optimizer and no save-count setting.
        var hammerOpt = oss.Tools.OpenHammerOptimization();

        hammerOpt.NumberOfCores = numCores;
        hammerOpt.Algorithm = useDLS ? OptimizationAlgorithm.DampedLeastSquares : OptimizationAlgorithm.OrthogonalDescent;

        hammerOpt.Run();
        Thread.Sleep(TimeSpan.FromSeconds(timeOutS));
        hammerOpt.Cancel();
        hammerOpt.WaitForCompletion();

        var numSystems = hammerOpt.Systems;
        var mf = hammerOpt.CurrentMeritFunction;
        hammerOpt.Close();

        var resFile = oss.SystemFile;
        oss.Save();

        Console.Error.WriteLine("Best ZMX: " + resFile);
        Console.Error.WriteLine("MF: " + mf);
        Console.Error.WriteLine("NS: " + numSystems);

        using (var sw = StartOutput(outFile))
        {
          sw.WriteLine(numSystems);
          sw.WriteLine(mf);
          sw.WriteLine(resFile);
          sw.WriteLine(taskDir);
        }
      }
      finally
      {
        CloseOS();
      }
    }

    public static void RunNSCRT(string jobId, int taskNumber, int numTasks, string zarFile,
        int numCores, bool polarize, bool split, bool scatter, bool ignoreErrors,
        double raysMult, string outFile)
    {
      if (!IsZOSInit())
        return;
      try
      {
        var zos = ZOSApp as IZOSAPI_Application;
        var oss = zos.PrimarySystem;
        var zmxFile = WriteZar(jobId, zarFile);

        var taskDir = Path.Combine(HPCUtilities.GetOutputFolder(jobId), "Task" + taskNumber);
        Directory.CreateDirectory(taskDir);

        var taskZmx = Path.Combine(taskDir, Path.GetFileName(zmxFile));
        File.Copy(zmxFile, taskZmx, true);
        oss.LoadFile(taskZmx, false);

        Console.Error.WriteLine("Input ZMX: " + oss.SystemFile);
        // Sequential systems are rejected here. The return still runs CloseOS but writes no output
        // file.
        if (oss.Mode != SystemType.Nonsequential)
        {
          Console.Error.WriteLine("Only NSC systems are supported!");
          return;
        }

        // Number of tasks sharing the trace; each source's Par3 value is divided by it.
        var maxRaysBatch = 1d * numTasks;
        var totalRays = 0L;
        var detectorRows = new SortedSet<int>();

        var allRows = oss.NCE.NumberOfObjects;
        for (var i = 1; i <= allRows; i++)
        {
          var objRow = oss.NCE.GetObjectAt(i);
          var objType = objRow.Type;

          // Source objects are recognised by their type-name prefix. Their Par2 cell is treated as
          // a ray count and Par3 as the power cell.
          if (objType.ToString().StartsWith("Source"))
          {
            var cell = objRow.GetObjectCell(ObjectColumn.Par2);
            var val = double.Parse(cell.Value);

            // Example: a Par2 of 1000000 with raysMult 1.5 becomes 1500000, written back with up
            // to 16 significant digits. A multiplier of 1, or one that is not positive, leaves the
            // count unchanged.
            if (raysMult != 1.0 && raysMult > 0.0)
            {
              val = Math.Round(val * raysMult);
              cell.Value = val.ToString("g16");
            }

            // With 4 tasks, a Par3 of 1.0 becomes 0.25 per task, so detector data summed over all
            // tasks carries the original power. A single task skips the division.
            if (maxRaysBatch != 1 && maxRaysBatch > 0.0)
            {
              var powCell = objRow.GetObjectCell(ObjectColumn.Par3);
              powCell.DoubleValue = powCell.DoubleValue / maxRaysBatch;
            }

            // totalRays sums the possibly scaled counts, truncated to long, and is reported in the
            // result file.
            totalRays += (long)val;
          }
          else
          {
            // Only these four detector types are recorded; their rows are saved after the trace.
            if (objType == ObjectType.DetectorColor ||
                 objType == ObjectType.DetectorPolar ||
                 objType == ObjectType.DetectorRectangle ||
                 objType == ObjectType.DetectorVolume)
            {
              detectorRows.Add(i);
            }
          }
        }

        // The seed depends only on the job id's UTF-8 bytes. The task number is passed separately
        // to the partial trace.
        var randomSeed = HPCUtilities.GetRandomSeed(Encoding.UTF8.GetBytes(jobId));

        var rayTrace = oss.Tools.OpenNSCRayTrace();
        rayTrace.NumberOfCores = numCores;
        // Auto-update, filtering and ray saving are switched off; results are taken from the
        // detectors.
        rayTrace.AutoUpdate = false;
        rayTrace.Filter = string.Empty;
        rayTrace.SaveRays = false;
        rayTrace.UsePolarization = polarize;
        rayTrace.SplitNSCRays = split;
        rayTrace.ScatterNSCRays = scatter;
        rayTrace.IgnoreErrors = ignoreErrors;
        rayTrace.SetPartialRTMode(randomSeed, taskNumber);
        rayTrace.RunAndWaitForCompletion();
        var deadRayErrors = rayTrace.DeadRayErrors;
        var deadRayThreshold = rayTrace.DeadRayThreshold;
        rayTrace.Close();

        var detectors = new List<string>();
        foreach (var detRow in detectorRows)
        {
          // Each detector is saved as det_<row>.dat in the task folder; for example, row 5 gives
          // det_5.dat.
          var detFile = string.Format("det_{0}.dat", detRow);
          detFile = Path.Combine(taskDir, detFile);

          oss.NCE.SaveDetector(detRow, detFile);
          detectors.Add(detFile);
        }

        Console.Error.WriteLine("Error energy: " + deadRayErrors);
        Console.Error.WriteLine("Thresh energy: " + deadRayThreshold);
        Console.Error.WriteLine("# detectors: " + detectors.Count);
        Console.Error.WriteLine("# of rays: " + totalRays);

        // Result lines are the threshold and error energies with 16 significant digits, the total
        // rays, the task folder, then one detector file path per line.
        using (var sw = StartOutput(outFile))
        {
          sw.WriteLine(deadRayThreshold.ToString("g16"));
          sw.WriteLine(deadRayErrors.ToString("g16"));
          sw.WriteLine(totalRays);
          sw.WriteLine(taskDir);
          foreach (var det in detectors)
            sw.WriteLine(det);
        }
      }
      finally
      {
        CloseOS();
      }
    }

    public static void RunMCT(string jobId, int taskNumber, string zarFile, string topFile
        ,int numCores, int numMC, string outFile)
    {
      if (!IsZOSInit())
        return;
      try
      {
        var zos = ZOSApp as IZOSAPI_Application;
        var oss = zos.PrimarySystem;
        var zmxFile = WriteZar(jobId, zarFile);

        var taskDir = Path.Combine(HPCUtilities.GetOutputFolder(jobId), "Task" + taskNumber);
        Directory.CreateDirectory(taskDir);

        var taskZmx = Path.Combine(taskDir, Path.GetFileName(zmxFile));
        File.Copy(zmxFile, taskZmx, true);
        oss.LoadFile(taskZmx, false);

        Console.Error.WriteLine("Input ZMX: " + oss.SystemFile);
        var tolerancing = oss.Tools.OpenTolerancing();
        // Tolerance settings come from the TOP file. The assignments below then set the core
        // count, mode, runs and outputs.
        tolerancing.Load(topFile);
        // SetupCore is an index into the core choices, and index numCores - 1 is expected to read
        // as numCores. For example, 8 cores gives index 7 and label "8". A mismatch is only
        // logged.
        tolerancing.SetupCore = numCores - 1;
        if (tolerancing.GetSetupCoreAt(tolerancing.SetupCore) != numCores.ToString())
        {
          Console.Error.WriteLine("Target Cores: " + numCores);
          Console.Error.WriteLine("Actual Cores: " + tolerancing.GetSetupCoreAt(tolerancing.SetupCore));
        }

        // Sensitivity is skipped, so only the numMC Monte Carlo trials run, keeping toldata.ztd
        // and the best/worst files.
        tolerancing.SetupMode = SetupModes.SkipSensitivity;
        tolerancing.OpenDataViewer = false;
        tolerancing.SaveTolDataFile = true;
        tolerancing.UseDataRetention = true;
        tolerancing.TolDataFile = "toldata.ztd";
        tolerancing.NumberOfRuns = numMC;
        tolerancing.NumberToSave = 0;
        tolerancing.IsSaveBestWorstUsed = true;
        tolerancing.IsOverlayGraphicsUsed = false;

        // all file outputs disable to avoid weirdness on SVR
        tolerancing.OutputFile = string.Empty;
        tolerancing.SetPartialMCTMode();
        tolerancing.RunAndWaitForCompletion();
        try
        {
          // ignore result; may not exist (ex. toldata.ztd)
          if (File.Exists(tolerancing.ResultFilename))
            File.Delete(tolerancing.ResultFilename);
        }
        catch
        {
        }
        tolerancing.Close();

        var bestOutput = Path.Combine(taskDir, "MC_BEST.ZMX");
        var worstOutput = Path.Combine(taskDir, "MC_WORST.ZMX");
        var ztdOutput = Path.Combine(taskDir, "toldata.ztd");
        // Existence is only logged; the three paths are written to the output file regardless.
        Console.Error.WriteLine(string.Format("Best file exists: {0}", File.Exists(bestOutput)));
        Console.Error.WriteLine(string.Format("Worst file exists: {0}", File.Exists(worstOutput)));
        Console.Error.WriteLine(string.Format("ZTD file exists: {0}", File.Exists(ztdOutput)));

        using (var sw = StartOutput(outFile))
        {
          sw.WriteLine(bestOutput);
          sw.WriteLine(worstOutput);
          sw.WriteLine(ztdOutput);
          sw.WriteLine(taskDir);
        }
      }
      finally
      {
        CloseOS();
      }
    }

    public static void RunPrime(string jobId, int taskNumber, int numberToFactor, string outFile)
    {
      List<int> factors = null;
      // CPU Heated 1st core more cooled / idle
      // smoothens out result time 
      for (int w = 0; w < 200000; w++)
        factors = GetFactors(numberToFactor, new List<int>());

      // Result lines are the number, the factor count, then each factor.
      using (var sw = StartOutput(outFile))
      {
        sw.WriteLine(numberToFactor);
        sw.WriteLine(factors.Count);
        foreach (var f in factors)
          sw.WriteLine(f);
      }
    }

    /// <summary>
    /// Trial division. Entries of primes that divide n are taken out first and recorded as negative
    /// values; the rest of n is factored from 2 upward. Example with an empty list and n = 12: 2
    /// and 2 are added, then at j = 2, 4 &gt; 3 adds 3, giving [2, 2, 3]. An n of 1 or less yields
    /// an empty list.
    /// </summary>
    static List<int> GetFactors(int n, List<int> primes)
    {
      var factors = new List<int>();
      int i = 0;
      while (i < primes.Count) {
        if (n % primes[i] == 0) {
          factors.Add(-primes[i]);
          n /= primes[i];
        } else
          ++i;
      }

      int j = 2;
      while (n > 1) {
        // Once j squared exceeds n, the remaining n is prime and closes the list.
        if (j * j > n) {
          factors.Add(n);
          break;
        }

        if (n % j == 0) {
          factors.Add(j);
          n /= j;
        } else
          ++j;
      }

      return factors;
    }

    public static string WriteZar(string jobId, string zarName)
    {
      // The lambda returns an empty path when not connected. RunGlobalAction receives it together
      // with the job id and the key "global_zmx".
      Func<string> action = () =>
          {
            if (!IsZOSInit())
              return string.Empty;
            return DoWriteZar(jobId, zarName);
          };

      return HPCUtilities.RunGlobalAction(jobId, "global_zmx", action);
    }

    static string DoWriteZar(string jobId, string zarName)
    {
      try
      {
        var zos = ZOSApp as IZOSAPI_Application;
        var oss = zos.PrimarySystem;

        // save zar to same folder as rest of input files
        var folder = HPCUtilities.GetInputFolder(jobId);
        // The archive is extracted into the job's input folder, overwriting existing files.
        // Afterwards, the primary system's file path is taken as the restored lens file.
        var restore = oss.Tools.OpenRestoreZAR();
        restore.SetFileName(zarName);
        restore.SetFilesAllOverwrite();
        restore.SetOutputFolder(folder);
        restore.RunAndWaitForCompletion();
        restore.Close();

        var zmxFile = oss.SystemFile;
        // The restored system is saved, then replaced by a new system before the runner loads its
        // task copy.
        oss.Save();
        oss.New(false);

        // clean up extra files in same folder
        var files = Directory.GetFiles(folder, "*.zda");
        foreach (var f in files)
          File.Delete(f);

        LastZmx = zmxFile;
        Console.Error.WriteLine("Input ZAR: " + zarName);
        Console.Error.WriteLine("Output ZMX: " + LastZmx);
        return LastZmx;
      }
      catch (Exception e)
      {
        // Failures are only printed, and the empty return reaches the runner as the lens path.
        Console.Error.WriteLine("DoWriteZar - " + e.Message);
      }

      return string.Empty;
    }

    public static bool InitZOS(HPCLang lang, string outFolder)
    {
      // A connection that already exists is reused.
      if (ZOSApp != null)
        return true;

      try
      {
        // Initialize the assembly resolution
        bool success = ZOSAPI_Initializer.Initialize(null);

        if (success)
        {
          ZOSApp = LoadOS(lang, outFolder);
          return ZOSApp != null;
        }

        return false;
      }
      catch (Exception e)
      {
        LogError(e.Message);
        Console.Error.WriteLine("InitZOS - " + e.Message);
        return false;
      }
    }

    public static bool IsZOSInit()
    {
      return ZOSApp != null;
    }

    #region ZOS IO + Analysis

    static object LoadOS(HPCLang lang, string outFolder)
    {
      // OpticStudio preferences go to os.ini in the job output folder.
      var iniFile = Path.Combine(outFolder, "os.ini");
      var connection = new ZOSAPI_Connection { PreferencesFile = iniFile };

      // Set the user/owner of the API (within OpticStudio)
      connection.SetConfigSetting("apiowner", ApiOwner);

      var app = connection.CreateNewApplication();
      if (app == null)
      {
        Console.Error.WriteLine("CreateNewApplication Failed");
        return null;
      }

      if (!app.IsValidLicenseForAPI)
      {
        Console.Error.WriteLine("Invalid license for API");
        return null;
      }

      var general = app.Preferences.General;
      // Languages other than these three leave the preference unchanged.
      switch (lang)
      {
        case HPCLang.English:
          general.Language = LanguageType.English;
          break;
        case HPCLang.Chinese:
          general.Language = LanguageType.Chinese;
          break;
        case HPCLang.Japanese:
          general.Language = LanguageType.Japanese;
          break;
      }

      var acisCommand = UseACIS ? "Enable_ACIS" : "Disable_ACIS";
      var resp = app.RunCommand(acisCommand);
      // The command's reply must equal UseACIS as text, "True" or "False"; anything else fails the
      // connection.
      if (resp != UseACIS.ToString())
      {
        Console.Error.WriteLine(string.Format("Failed to configure ACIS! ({0}:{1})", acisCommand, resp));
        return null;
      }

      return app;
    }

    /// <summary>
    /// Clears ZOSApp before closing, so IsZOSInit reports false afterwards even if CloseApplication
    /// throws. Exceptions are swallowed so a failed close does not escape a runner's finally block.
    /// </summary>
    static void CloseOS()
    {
      try
      {
        var app = ZOSApp as IZOSAPI_Application;
        ZOSApp = null;
        if (app == null)
          return;
        app.CloseApplication();
      }
      catch
      {
      }
    }

    #endregion

    #region Required Namespace for API

    /// <summary>
    /// Sent as the apiowner setting when LoadOS creates the connection.
    /// </summary>
    const string ApiOwner = "00000000-0000-0000-0000-000000000000";

    #endregion

    /// <summary>
    /// Holds the one OpticStudio application for the process; null means not connected. InitZOS
    /// sets it and CloseOS clears it.
    /// </summary>
    static object ZOSApp;
  }
}
